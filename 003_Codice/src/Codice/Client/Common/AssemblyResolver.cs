/*
 * Lets the process load a referenced assembly that normal probing cannot find by looking for a DLL
 * named after it in the application directory. A single lazily created instance, guarded by a
 * static lock, owns the AssemblyResolve handler. The initialized flag means repeated Enabled or
 * Disabled calls never add or remove the handler twice.
 */
using System;
using System.IO;
using System.Reflection;

using Codice.Utils;

namespace Codice.Client.Common
{
    public class AssemblyResolver
    {
        private AssemblyResolver() 
        {
            bInitialized = false;
            // The delegate is created once and kept, so that the same instance can later be passed
            // to -= and actually detach.
            mResolver = new System.ResolveEventHandler(DoAssemblyResolve);
        }

        public static void Enabled()
        {
            lock(mLock) 
            {
                if (mInstance == null)
                    mInstance = new AssemblyResolver();

                mInstance.DoEnabled();
            }
        }

        public static void Disabled()
        {
            lock(mLock) 
            {
                if (mInstance == null)
                    return;

                mInstance.DoDisabled();
            }
        }

        void DoEnabled()
        {
            if (bInitialized)
                return;

            AppDomain.CurrentDomain.AssemblyResolve += mResolver;

            bInitialized = true;
        }

        void DoDisabled()
        {
            if (!bInitialized)
                return;

            AppDomain.CurrentDomain.AssemblyResolve -= mResolver;

            bInitialized = false;
        }

        Assembly DoAssemblyResolve(object sender, ResolveEventArgs args)
        {
            string[] aAssemblyTokens = args.Name.Split(",".ToCharArray());

            Assembly assembly = null;

            try 
            {
                string execPath = ApplicationLocation.GetAppPath();

                string sAssemblyPath = Path.Combine(execPath, aAssemblyTokens[0] + ".dll");

                if (!File.Exists(sAssemblyPath))
                    return null;

                assembly = Assembly.LoadFrom(sAssemblyPath);

                if (!HasSameVersionAndPublicToken(args.Name, assembly))
                    return null;
            } 
            catch 
            {
            }

            return assembly;
        }

        bool HasSameVersionAndPublicToken(
            string assemblyFullName, 
            Assembly assembly)
        {
            // Ordinal comparison with the full display name, so version, culture and public key
            // token must all match.
            return assemblyFullName.Equals(assembly.ToString());
        }

        bool bInitialized;

        System.ResolveEventHandler mResolver;

        static AssemblyResolver mInstance;
        static object mLock = new object();
    }
}
