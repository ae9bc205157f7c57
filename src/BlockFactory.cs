/*
 * Builds a static registry that maps block types and display names to factories. The static
 * constructor fills it once from every assembly that AssemblyManager returns. Each class carrying
 * SequenceBlockAttribute in an accepted assembly gets one factory, indexed both by Type and by its
 * name with any "Block" suffix removed. Classes deriving from Block are instantiated directly,
 * while other attributed classes become SimpleBlock wrappers. Lookups by type, name or existing
 * block return null when nothing was registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Ixtarex.Sequences
{
    /// <summary>
    /// Class to construct block instances from type or string name
    /// </summary>
    public class BlockFactory
    {
        private static Dictionary<Type, BlockFactory> factories = new Dictionary<Type, BlockFactory>();
        private static Dictionary<string, BlockFactory> names = new Dictionary<string, BlockFactory>();

        private static List<Assembly> loadedAssemblies = new List<Assembly>();

        static BlockFactory()
        {
            foreach (Assembly assembly in AssemblyManager.GetAllAssemblies())
            {
                CreateAssemblyFactories(assembly);
            }
        }

        public static void CreateAssemblyFactories(Assembly assembly)
        {
            // Assemblies already scanned, or whose full name starts with neither accepted prefix,
            // are skipped, so calling this again with the same assembly adds nothing.
            if (loadedAssemblies.Contains(assembly) || (!assembly.FullName.StartsWith("Ixtarex.") && !assembly.FullName.StartsWith("Game.dll")))
            {
                return;
            }

            loadedAssemblies.Add(assembly);

            string defaultCategory = GetAssemblyDefaultDomain(assembly);
            foreach (var type in assembly.GetTypes())
            {
                bool hasBlockAttribute = (type.GetCustomAttributes(typeof(SequenceBlockAttribute), true).Length > 0);
                bool isSimple = !typeof(Block).IsAssignableFrom(type);

                if (hasBlockAttribute)
                {
                    CreateFactory(type, isSimple, defaultCategory);
                }
            }
        }

        private static string GetAssemblyDefaultDomain(Assembly assembly)
        {
			string assemblyDomain = "";
            // Only the first DefaultSequenceDomainAttribute is used; without one the domain stays
            // empty, and blocks inherit it as their category unless their own attribute names one.
            DefaultSequenceDomainAttribute[] defaultDomains = (DefaultSequenceDomainAttribute[])assembly.GetCustomAttributes(typeof(DefaultSequenceDomainAttribute), false);
            if (defaultDomains.Length > 0)
            {
                assemblyDomain = defaultDomains[0].Name;
            }

			return assemblyDomain;
        }

        private static BlockFactory CreateFactory(Type type, bool simple, string defaultCategory)
        {
            BlockFactory factory = new BlockFactory(type, simple);
            string typeName = type.Name;
            string blockCategory = defaultCategory;

            // Remove "Block" suffix
            if (typeName.EndsWith("Block"))
            {
                // Five characters is the length of "Block", so ChangeStateBlock is registered as
                // ChangeState.
                typeName = typeName.Substring(0, typeName.Length - 5);
            }

            // Get category from attribute if existing
            SequenceBlockAttribute blockAttribute = (SequenceBlockAttribute)type.GetCustomAttributes(typeof(SequenceBlockAttribute), true).FirstOrDefault();
            if (blockAttribute != null)
            {
                // A null attribute Category keeps the assembly default, so only explicitly named
                // categories override it.
                if (blockAttribute.Category != null)
                {
                    blockCategory = blockAttribute.Category;
                }
            }

            // Dictionary.Add throws on a duplicate key, so two attributed classes whose trimmed
            // names match, such as FooBlock and Foo in different namespaces, abort registration;
            // names is written before factories, so the failing type enters neither.
            names.Add(typeName, factory);
            factory.Name = typeName;
            factory.Category = blockCategory;
            factories.Add(type, factory);

            return factory;
        }

        private BlockFactory(Type type, bool simple)
        {
            BlockType = type;
            Name = type.Name;
            Simple = simple;
        }

        public static T CreateBlock<T>()
        {
            // FromType returns null for an unregistered T, which makes this call throw
            // NullReferenceException; the object cast lets the Block result be converted to the
            // generic T.
            return (T)(object)FromType(typeof(T)).CreateBlock();
        }

        public Block CreateBlock()
        {
            Block block;
            if (Simple)
            {
                // Simple factories only come from attributed classes, so First finds the
                // attribute; its Name wins over the factory name, so an attribute named "Wait" on
                // a class DelayBlock yields a SimpleBlock named Wait.
                SequenceBlockAttribute blockAttribute = (SequenceBlockAttribute)BlockType.GetCustomAttributes(typeof(SequenceBlockAttribute), true).First();
                block = new SimpleBlock(blockAttribute.Name ?? Name);
            }
            else
            {
                block = (Block)Activator.CreateInstance(BlockType);
            }
            return block;
        }

        public static BlockFactory FromType(Type type)
        {
            BlockFactory factory;
            factories.TryGetValue(type, out factory);
            return factory;
        }

        public static BlockFactory FromName(string name)
        {
            BlockFactory factory;
            names.TryGetValue(name, out factory);
            return factory;
        }


        public static BlockFactory FromBlock(Block block)
        {
            if (block is SimpleBlock)
            {
                // Every simple block has the runtime type SimpleBlock, so its ClassType is the key
                // that was registered instead.
                return FromType(((SimpleBlock)block).ClassType);
            }
            return FromType(block.GetType());
        }

        public static IEnumerable<BlockFactory> AllFactories
        {
            get
            {
                return factories.Values;
            }
        }

        public static IEnumerable<BlockFactory> GetCategoryFactories(string category)
        {
            return AllFactories.Where(f => string.Compare(f.Category, category) == 0);
        }

        /// <summary>
        /// BlockType this factory will construct
        /// </summary>
        public Type BlockType
        {
            get;
            private set;
        }

        public string Name { get; private set; }
        public bool Simple { get; private set; }
        public string Category { get; private set; }
    }

}
