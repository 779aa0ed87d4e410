// Stand-in for the Rhino host: the plug-in base class and the loader that the host runs at start-up.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Rhino.PlugIns
{
    public enum PlugInLoadTime { WhenNeeded, AtStartup }

    public enum LoadReturnCode { Success, ErrorShowDialog, ErrorNoDialog }

    public abstract class PlugIn
    {
        private static readonly List<PlugIn> Loaded = new List<PlugIn>();

        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        protected virtual void OnShutdown() { }

        /// <summary>
        /// Loads the assembly as the host does at start-up: creates each public PlugIn subclass in it
        /// and calls its OnLoad. Returns the load errors' messages.
        /// </summary>
        public static IList<string> LoadAssembly(string path)
        {
            var errors = new List<string>();
            try
            {
                foreach (var type in Assembly.LoadFrom(path).GetExportedTypes().Where(t => t.IsSubclassOf(typeof(PlugIn)) && !t.IsAbstract))
                {
                    var plugIn = (PlugIn)Activator.CreateInstance(type);
                    string message = null;
                    var code = plugIn.OnLoad(ref message);
                    if (code == LoadReturnCode.Success) Loaded.Add(plugIn);
                    else errors.Add(type.FullName + " failed to load (" + code + "): " + message);
                }
            }
            catch (Exception error)
            {
                errors.Add(path + " failed to load: " + error.Message);
            }
            return errors;
        }

        /// <summary>Calls OnShutdown on each loaded plug-in, as the host does when it closes.</summary>
        public static void ShutdownAll()
        {
            foreach (var plugIn in Loaded) plugIn.OnShutdown();
            Loaded.Clear();
        }
    }
}
