// Stand-in for the Rhino host: its command line and a few of its commands (Line, Circle, Sphere,
// Delete, Layer). Everything runs on the calling thread and nothing blocks: a command that still
// needs an answer waits at its prompt until SendKeystrokes brings one.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.Commands;
using Rhino.Geometry;

namespace Rhino.Commands
{
    /// <summary>
    /// Only four values exist here. RhinoCommon's Result also has others, such as UnknownCommand
    /// and ExitRhino.
    /// </summary>
    public enum Result { Success, Cancel, Nothing, Failure }

    public sealed class CommandEventArgs : EventArgs
    {
        internal CommandEventArgs(Guid commandId, string commandEnglishName, uint documentSerial, Result result)
        {
            CommandId = commandId;
            CommandEnglishName = commandEnglishName;
            DocumentRuntimeSerialNumber = documentSerial;
            CommandResult = result;
        }

        public Guid CommandId { get; }
        public string CommandEnglishName { get; }
        public uint DocumentRuntimeSerialNumber { get; }
        public Result CommandResult { get; }
    }

    public static class Command
    {
        public static event EventHandler<CommandEventArgs> BeginCommand;
        public static event EventHandler<CommandEventArgs> EndCommand;

        public static bool InCommand() => CommandLine.InCommand;

        internal static void Raise(bool begin, CommandEventArgs args) => (begin ? BeginCommand : EndCommand)?.Invoke(null, args);
    }
}

namespace Rhino
{
    internal static class CommandLine
    {
        /// <summary>A prompt: Kind is 'p' for a point, 'n' for a number, 't' for text; Default is null when there is none.</summary>
        private sealed class Step
        {
            internal Step(string prompt, char kind, string defaultAnswer = null) { Prompt = prompt; Kind = kind; Default = defaultAnswer; }
            internal string Prompt { get; }
            internal char Kind { get; }
            internal string Default { get; }
            internal string Text => Default == null ? Prompt : Prompt + " <" + Default + ">";
        }

        private sealed class Definition
        {
            internal Definition(string name, string id, Func<RhinoDoc, List<object>, Result> run, params Step[] steps)
            {
                Name = name; Id = new Guid(id); Run = run; Steps = steps;
            }
            internal string Name { get; }
            internal Guid Id { get; }
            internal Func<RhinoDoc, List<object>, Result> Run { get; }
            internal Step[] Steps { get; }
        }

        private sealed class RunningCommand
        {
            internal RunningCommand(Definition definition, RhinoDoc doc) { Definition = definition; Doc = doc; }
            internal Definition Definition { get; }
            internal RhinoDoc Doc { get; }
            internal List<object> Answers { get; } = new List<object>();
            internal Step Step => Definition.Steps[Answers.Count];
        }

        /// <summary>
        /// Only these five commands exist, so any other name is unknown here. With nothing
        /// selected, Delete returns Nothing here, where Rhino would prompt for objects.
        /// </summary>
        private static readonly Definition[] Commands =
        {
            new Definition("Line", "5b3e8f0a-31c4-4a0e-9d7e-2f6a1c0d4e01", (doc, a) => Add(doc, new LineCurve((Point3d)a[0], (Point3d)a[1])),
                new Step("Start of line", 'p'), new Step("End of line", 'p')),
            new Definition("Circle", "5b3e8f0a-31c4-4a0e-9d7e-2f6a1c0d4e02", (doc, a) => Add(doc, new ArcCurve((Point3d)a[0], (double)a[1])),
                new Step("Center of circle", 'p'), new Step("Radius", 'n', "1")),
            new Definition("Sphere", "5b3e8f0a-31c4-4a0e-9d7e-2f6a1c0d4e03", (doc, a) => Add(doc, new Brep((Point3d)a[0], (double)a[1])),
                new Step("Center of sphere", 'p'), new Step("Radius", 'n', "1")),
            new Definition("Delete", "5b3e8f0a-31c4-4a0e-9d7e-2f6a1c0d4e04", (doc, a) => doc.Objects.DeleteSelected() > 0 ? Result.Success : Result.Nothing),
            new Definition("Layer", "5b3e8f0a-31c4-4a0e-9d7e-2f6a1c0d4e05", (doc, a) => { doc.Layers.MakeCurrent((string)a[0]); return Result.Success; },
                new Step("Layer to make current", 't')),
        };

        private static string _typed = string.Empty;

        private static RunningCommand Running { get; set; }

        internal static bool InCommand => Running != null;

        internal static string Prompt => Running == null ? "Command" : Running.Step.Text;

        private static Result Add(RhinoDoc doc, GeometryBase geometry)
        {
            doc.Objects.Add(geometry);
            return Result.Success;
        }

        /// <summary>
        /// The first word picks the command; the following words answer its prompts in order.
        /// False for another document, a running command or an unknown command.
        /// </summary>
        internal static bool RunScript(uint serial, string script, bool echo)
        {
            // Rhino runs a whole macro, with several commands and lines, until it finishes. Here
            // only the first word names a command, later words answer its prompts, and a command
            // still waiting still gives true at once.
            var doc = RhinoDoc.ActiveDoc;
            string[] words = (script ?? string.Empty).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (doc == null || doc.RuntimeSerialNumber != serial || Running != null || words.Length == 0) return false;
            var definition = Commands.FirstOrDefault(c => string.Equals(c.Name, words[0].TrimStart('_', '-', '!'), StringComparison.OrdinalIgnoreCase));
            if (definition == null)
            {
                RhinoApp.WriteLine("Unknown command: " + words[0]);
                return false;
            }
            if (echo) RhinoApp.WriteLine("Command: " + words[0]);
            Running = new RunningCommand(definition, doc);
            _typed = string.Empty;
            Command.Raise(true, new CommandEventArgs(definition.Id, definition.Name, doc.RuntimeSerialNumber, Result.Success));
            Advance();
            foreach (string word in words.Skip(1))
                if (Running != null) Submit(word);
            return true;
        }

        /// <summary>Types at the prompt; appendReturn submits the line typed so far. Ignored with no command running.</summary>
        internal static void SendKeystrokes(string characters, bool appendReturn)
        {
            if (Running == null) return;
            _typed += characters ?? string.Empty;
            if (!appendReturn) return;
            string line = _typed.Trim();
            _typed = string.Empty;
            Submit(line);
        }

        private static void Submit(string line)
        {
            var step = Running.Step;
            // "!" cancels; an empty line takes the default, or cancels at a prompt without one.
            if (line == "!" || (line.Length == 0 && step.Default == null))
            {
                End(Result.Cancel);
                return;
            }
            if (line.Length == 0) line = step.Default;
            object answer = Parse(step.Kind, line);
            if (answer == null)
            {
                RhinoApp.WriteLine((step.Kind == 'p' ? "Point expected: " : "Number expected: ") + line);
                return;
            }
            RhinoApp.WriteLine(step.Text + ": " + line);
            Running.Answers.Add(answer);
            Advance();
        }

        private static object Parse(char kind, string text)
        {
            if (kind == 't') return text;
            var numbers = new List<double>();
            foreach (string part in text.Split(','))
            {
                if (!double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)) return null;
                numbers.Add(value);
            }
            if (kind == 'n') return numbers.Count == 1 ? (object)numbers[0] : null;
            if (numbers.Count == 2) numbers.Add(0);
            return numbers.Count == 3 ? (object)new Point3d(numbers[0], numbers[1], numbers[2]) : null;
        }

        /// <summary>Runs the command once every prompt has its answer.</summary>
        private static void Advance()
        {
            if (Running.Answers.Count == Running.Definition.Steps.Length)
                End(Running.Definition.Run(Running.Doc, Running.Answers));
        }

        private static void End(Result result)
        {
            var ended = Running;
            Running = null;
            _typed = string.Empty;
            Command.Raise(false, new CommandEventArgs(ended.Definition.Id, ended.Definition.Name, ended.Doc.RuntimeSerialNumber, result));
        }
    }
}
