/*
 * Resolves an assembly's directory through a swappable provider held in a static field. When none
 * is set, the first lookup installs a default that ignores the assembly and returns the runtime
 * base directory. Passing null to the setter makes the next lookup install that default again.
 */
using System;
using System.Reflection;

namespace Codice.Utils
{
    public static class AssemblyLocation
    {
        public static void SetAssemblyLocationProvider(IAssemblyLocationProvider provider)
        {
            mAssemblyLocationProvider = provider;
        }

        public static string GetAssemblyDirectory(Assembly assembly)
        {
            if (mAssemblyLocationProvider == null)
                mAssemblyLocationProvider = new NetcoreAssemblyLocationProvider();

            return mAssemblyLocationProvider.GetForAssembly(assembly);
        }

        public interface IAssemblyLocationProvider
        {
            string GetForAssembly(Assembly assembly);
        }

        class NetcoreAssemblyLocationProvider : IAssemblyLocationProvider
        {
            public string GetForAssembly(Assembly assembly)
            {
                return AppContext.BaseDirectory;
            }
        }

        static IAssemblyLocationProvider mAssemblyLocationProvider;
    }
}
