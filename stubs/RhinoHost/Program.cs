// Stand-in for the Rhino host program: it opens a new untitled document, loads each plug-in
// assembly named on its command line and runs the Windows Forms message loop on its main thread.
// Ctrl+C shuts the plug-ins down and ends the process.
using System;
using System.Windows.Forms;
using Rhino;
using Rhino.PlugIns;

namespace RhinoHost
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            var host = Start(args);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                host.BeginInvoke(new Action(Stop));
            };
            Application.Run();
            return 0;
        }

        /// <summary>
        /// Does the host's start-up on the calling thread, which must then run the message loop.
        /// Returns a control that runs delegates on that thread.
        /// </summary>
        public static Control Start(params string[] plugInAssemblies)
        {
            var host = new Control();
            _ = host.Handle;
            RhinoDoc.OpenNew();
            foreach (string path in plugInAssemblies)
                foreach (string error in PlugIn.LoadAssembly(path)) Console.WriteLine(error);
            return host;
        }

        /// <summary>Shuts the plug-ins down and ends the message loop; runs on the host's thread.</summary>
        public static void Stop()
        {
            PlugIn.ShutdownAll();
            Application.ExitThread();
        }
    }
}
