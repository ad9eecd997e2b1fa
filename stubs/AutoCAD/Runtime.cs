/*
 * Stand-in for AutoCAD's Autodesk.AutoCAD.Runtime API: only what the shim calls. AutoCAD itself is
 * a CAD host that is not rebuilt here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>A module's entry points, which the host calls after loading it and at exit.</summary>
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    /// <summary>Loads modules as NETLOAD does.</summary>
    public static class ExtensionLoader
    {
        private static readonly HashSet<string> LoadedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The modules' applications that were initialized, for Terminate at exit.</summary>
        internal static readonly List<IExtensionApplication> Initialized = new List<IExtensionApplication>();

        /// <summary>
        /// Loads the assembly into the current load context, records its full path, then creates
        /// and initializes each IExtensionApplication class in it.
        /// </summary>
        public static void Load(string path)
        {
            string fullPath = Path.GetFullPath(path);
            var context = AssemblyLoadContext.CurrentContextualReflectionContext ?? AssemblyLoadContext.Default;
            Assembly assembly = context.LoadFromAssemblyPath(fullPath);
            LoadedPaths.Add(fullPath);
            foreach (Type type in assembly.GetTypes())
            {
                if (!type.IsClass || type.IsAbstract || !typeof(IExtensionApplication).IsAssignableFrom(type)) continue;
                var app = (IExtensionApplication)Activator.CreateInstance(type);
                app.Initialize();
                Initialized.Add(app);
            }
        }

        public static bool IsLoaded(string path)
        {
            return LoadedPaths.Contains(Path.GetFullPath(path));
        }
    }
}
