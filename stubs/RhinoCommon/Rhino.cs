// Stand-in for the Rhino host: the document and application members that the plug-in calls.
// The host program is not rebuilt; this keeps the document's state in memory.
using System;
using System.IO;
using System.Linq;
using System.Text;
using Rhino.DocObjects;
using Rhino.FileIO;

namespace Rhino
{
    public enum UnitSystem { None, Millimeters }

    public sealed class RhinoDoc
    {
        private static uint _lastSerial;

        private RhinoDoc()
        {
            RuntimeSerialNumber = ++_lastSerial;
            Objects = new ObjectTable(this);
        }

        public static RhinoDoc ActiveDoc { get; private set; }

        /// <summary>Opens a new untitled document and makes it the active one.</summary>
        public static RhinoDoc OpenNew()
        {
            ActiveDoc = new RhinoDoc();
            return ActiveDoc;
        }

        public string Name { get; }
        public string Path { get; }
        public uint RuntimeSerialNumber { get; }
        public bool Modified { get; internal set; }
        public UnitSystem ModelUnitSystem { get; } = UnitSystem.Millimeters;
        public double ModelAbsoluteTolerance { get; } = 0.001;
        public double ModelAngleToleranceRadians { get; } = Math.PI / 180.0;
        public ObjectTable Objects { get; }
        public LayerTable Layers { get; } = new LayerTable();
        public ViewTable Views { get; } = new ViewTable();

        /// <summary>Writes one line per live object: id, type, layer full path and bounding box.</summary>
        public bool WriteFile(string path, FileWriteOptions options)
        {
            try
            {
                File.WriteAllLines(path, Objects.GetObjectList(ObjectType.AnyObject).Select(o =>
                {
                    var box = o.Geometry.GetBoundingBox(true);
                    return string.Join("\t", o.Id, o.ObjectType, Layers[o.Attributes.LayerIndex].FullPath, box.Min, box.Max);
                }));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public static class RhinoApp
    {
        private static readonly StringBuilder History = new StringBuilder();

        public static string CommandPrompt => CommandLine.Prompt;
        public static string CommandHistoryWindowText { get { lock (History) return History.ToString(); } }
        public static Version Version => typeof(RhinoApp).Assembly.GetName().Version;
        public static DateTime BuildDate => File.GetLastWriteTimeUtc(typeof(RhinoApp).Assembly.Location);

        /// <summary>Adds the line to the command history and echoes it to standard output.</summary>
        public static void WriteLine(string message)
        {
            lock (History) History.AppendLine(message);
            Console.WriteLine(message);
        }

        public static void SendKeystrokes(string characters, bool appendReturn) => CommandLine.SendKeystrokes(characters, appendReturn);

        public static bool RunScript(uint documentSerialNumber, string script, bool echo) => CommandLine.RunScript(documentSerialNumber, script, echo);
    }

    /// <summary>A class, not a namespace, so that "ApplicationSettings.HistorySettings" resolves under "using Rhino;".</summary>
    public static class ApplicationSettings
    {
        public static class HistorySettings
        {
            public static bool RecordingEnabled { get; set; }
            public static bool UpdateEnabled { get; set; } = true;
            public static bool RecordNextCommand { get; set; }
        }
    }
}
