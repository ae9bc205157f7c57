/*
 * Resolves type names to Type objects across the assemblies AssemblyManager returns, and finds
 * scriptable methods and public instance events on them, through one shared instance. A successful
 * type lookup creates a TypeCache entry, and method and event results are then stored inside that
 * entry, so GetMethod and GetEvent depend on GetType caching the type first.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Ixtarex.Sequences
{
    public class SequenceReflection
    {
        #region Classes
        /// <summary>
        /// Per-type store: the resolved Type plus method and event lookups keyed by member name.
        /// </summary>
        public class TypeCache
        {
            public TypeCache(Type typeValue)
            {
                this.TypeValue = typeValue;
                this.methodsCache = new Dictionary<string, MethodInfo>();
                this.eventsCache = new Dictionary<string, EventInfo>();
            }

            public Type TypeValue { get; private set; }

            public Dictionary<string, MethodInfo> methodsCache { get; private set; }
            public Dictionary<string, EventInfo> eventsCache { get; private set; }
        }
        #endregion

        #region Singleton
        private static SequenceReflection instance = null;
        /// <summary>
        /// Created on first access and reused afterwards; the constructor is private, so this is
        /// the only way to obtain one.
        /// </summary>
        public static SequenceReflection Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new SequenceReflection();
                }
                return instance;
            }
        }
        #endregion

        /// <summary>
        /// Keyed by the exact type name string passed in, so two spellings of one type get separate
        /// entries.
        /// </summary>
        private Dictionary<string, TypeCache> typesCache = new Dictionary<string, TypeCache>();

        private SequenceReflection() { }

        public void ClearAllCaches()
        {
            typesCache.Clear();
        }

        /// <summary>
        /// Cache probe only: returns null when the name has not been resolved yet, without
        /// searching any assembly.
        /// </summary>
        public TypeCache GetTypeCache(string typeName)
        {
            TypeCache typeCache = null;
            typesCache.TryGetValue(typeName, out typeCache);
            return typeCache;
        }

        public Type GetType(string typeName)
        {
            TypeCache typeCache = GetTypeCache(typeName);
            if (typeCache != null)
            {
                return typeCache.TypeValue;
            }

            // The first assembly that knows the name wins; nothing is cached on a miss, so an
            // unknown name rescans every assembly on each call.
            foreach (Assembly assembly in AssemblyManager.GetAllAssemblies())
            {
                Type cachedType = assembly.GetType(typeName);
                if (cachedType != null)
                {
                    typesCache.Add(typeName, new TypeCache(cachedType));
                    return cachedType;
                }
            }
            return null;
        }
        public MethodInfo GetMethod(string typeName, string methodName)
        {
            Type cachedType = null;

            TypeCache typeCache = GetTypeCache(typeName);
            if (typeCache != null)
            {
                cachedType = typeCache.TypeValue;
                // Look for cached method info !
                MethodInfo cachedMethodInfo = null;
                if (typeCache.methodsCache.TryGetValue(methodName, out cachedMethodInfo))
                {
                    return cachedMethodInfo;
                }
            }
            else
            {
                cachedType = GetType(typeName);
            }

            // Try to get methodInfo with reflection...
            if (cachedType != null)
            {
                // Only methods carrying ScriptableAttribute, checked with inherit set, qualify;
                // among same-named overloads the first scriptable one in GetMethods order is
                // returned and cached.
                foreach (MethodInfo methodInfo in cachedType.GetMethods())
                {
                    if (methodInfo.Name == methodName)
                    {
                        bool isScriptable = methodInfo
                                            .GetCustomAttributes(typeof(ScriptableAttribute), true).Length > 0;
                        if (isScriptable)
                        {
                            // The entry exists here because either the cache probe above found it
                            // or GetType added it while resolving cachedType.
                            typesCache[typeName].methodsCache.Add(methodName, methodInfo);
                            return methodInfo;
                        }
                    }
                }
            }
            // Misses, including a same-named method that is not scriptable, are not cached and
            // repeat the reflection scan next time.
            return null;
        }

        public EventInfo GetEvent(string typeName, string eventName)
        {
            Type cachedType = null;
            TypeCache typeCache = GetTypeCache(typeName);
            if (typeCache != null)
            {
                cachedType = typeCache.TypeValue;
                EventInfo cachedEventInfo = null;
                if (typeCache.eventsCache.TryGetValue(eventName, out cachedEventInfo))
                {
                    return cachedEventInfo;
                }
            }
            else
            {
                cachedType = GetType(typeName);
            }

            if (cachedType != null)
            {
                EventInfo info = cachedType.GetEvent(eventName, BindingFlags.Public | BindingFlags.Instance);
                // The result is cached even when GetEvent returns null, so a missing event is
                // remembered and later calls return null straight from the cache.
                typesCache[typeName].eventsCache.Add(eventName, info);
                return info;
            }
            else
            {
                return null;
            }
        }
    }
}
