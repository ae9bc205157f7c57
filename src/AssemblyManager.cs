/*
 * Returns the application's assemblies for block discovery by forwarding to
 * MoreReflection.GetApplicationAssemblies, which does the actual enumeration.
 */
using System.Collections.Generic;
using System.Reflection;
using Ixtarex.Util;

namespace Ixtarex.Sequences
{
    public class AssemblyManager
    {
        private static List<Assembly> externalAssemblies;

        static AssemblyManager()
        {
            externalAssemblies = new List<Assembly>();
        }

        public static IEnumerable<Assembly> GetAllAssemblies()
        {
            return MoreReflection.GetApplicationAssemblies();
        }
    }
}
