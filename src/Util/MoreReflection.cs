/*
 * Lists loaded assemblies that are not dynamic and whose Location does not start with the runtime
 * directory path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Ixtarex.Util
{
    public static class MoreReflection
    {
        /// <summary>
        /// Assemblies of the running program, the runtime's own left out.
        /// </summary>
        public static IEnumerable<Assembly> GetApplicationAssemblies()
        {
            string runtimeDirectory = RuntimeEnvironment.GetRuntimeDirectory();
            // Because of short-circuiting, Location is read only for non-dynamic assemblies.
            // ToList fixes the result at call time.
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic && !a.Location.StartsWith(runtimeDirectory))
                .ToList();
        }
    }
}
