/*
 * Runs each bridge job end to end over the named pipe against the plug-in loaded by the shared
 * host fixture. Send returns the whole reply, which is checked for ok and error, and Data is used
 * where only the payload is read. Execute takes the command text and the expected command name,
 * and State supplies expectedState for operations that change the document. Tests share one host
 * and its document, so most start with NewDocument. The shutdown test reloads the plug-in before
 * it finishes, so later tests still find a listener.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using Newtonsoft.Json.Linq;
using Rhino.PlugIns;
using Xunit;

namespace MatrixGoldBridge.Tests
{
    /// <summary>One test a job, each through the pipe to the plug-in loaded by the host fixture.</summary>
    [Collection("Host")]
    public sealed class PipeJobTests
    {
        /// <summary>
        /// Through the "Host" collection, xUnit gives every test here the same fixture and runs
        /// them one at a time.
        /// </summary>
        private readonly HostFixture _host;

        public PipeJobTests(HostFixture host) { _host = host; }

        /// <summary>
        /// Turns a JSON point array into doubles, so it can be compared in sequence with arrays
        /// such as { -5.0, -5, 0 }.
        /// </summary>
        private static double[] Values(JToken point) => point.Values<double>().ToArray();

        [Fact]
        public void PingAnswersVersionAndSession()
        {
            var data = _host.Data(new { op = "ping" });
            Assert.Equal("0.4.0", (string)data["version"]);
            // The session id must be 32 lowercase hex characters.
            Assert.Matches("^[0-9a-f]{32}$", (string)data["sessionId"]);
        }

        [Fact]
        public void StatusReportsTheActiveDocument()
        {
            // NewDocument returns the serial that status should then report as the active
            // document.
            uint serial = _host.NewDocument();
            var data = _host.Data(new { op = "status" });
            Assert.Equal(serial, (uint)data["document"]["serial"]);
            Assert.Equal("Millimeters", (string)data["document"]["unitSystem"]);
            Assert.Contains("operation-receipts-v1", data["capabilities"].Values<string>());
        }

        [Fact]
        public void CommandHistoryReturnsTheNewestText()
        {
            _host.Execute("_Circle 0,0,0 1", "Circle");
            // A large limit reads the whole history. A limit of 256 must give exactly the last 256
            // characters, so a 1000-character history yields Substring(744), and Math.Max covers
            // histories shorter than the limit.
            string full = (string)_host.Data(new { op = "command_history", maxCharacters = 100000 })["history"];
            Assert.Contains("MatrixGold Bridge listening locally on MatrixGoldBridge_v1.", full);
            string newest = (string)_host.Data(new { op = "command_history", maxCharacters = 256 })["history"];
            Assert.Equal(full.Substring(Math.Max(0, full.Length - 256)), newest);
            // The history holds the prompt echoed with its answer, ending in a newline.
            Assert.EndsWith("Radius <1>: 1" + Environment.NewLine, newest);
        }

        [Fact]
        public void ClickWorldPointIsRefused()
        {
            Assert.False((bool)_host.Send(new { op = "click_world_point", x = 1, y = 2, z = 3 })["ok"]);
        }

        [Fact]
        public void BadLinesGetErrorAnswersAndTheConnectionGoesOn()
        {
            // Three bad lines in a row, then a ping that still works, show that an error reply
            // leaves the connection open. The padding alone is 131072 characters, so the line is
            // over the 128 KiB limit.
            Assert.Equal("Unknown bridge operation: fly", (string)_host.Send(new { op = "fly" })["error"]);
            Assert.Equal("Missing required string: op", (string)_host.Send(new { requestId = "x" })["error"]);
            Assert.Equal("Bridge request exceeded 128 KiB.", (string)_host.Send("{\"op\":\"ping\",\"pad\":\"" + new string('x', 131072) + "\"}")["error"]);
            Assert.True((bool)_host.Send(new { op = "ping" })["ok"]);
        }

        [Fact]
        public void ShutdownStopsTheListener()
        {
            // The client disconnects before the shutdown. A connect attempt that times out after
            // 1000 ms then shows the listener has stopped.
            _host.Disconnect();
            _host.OnHost(() => { PlugIn.ShutdownAll(); return 0; });
            try
            {
                using (var pipe = new NamedPipeClientStream(".", MatrixGoldBridgePlugin.PipeName))
                    Assert.Throws<TimeoutException>(() => pipe.Connect(1000));
            }
            finally
            {
                // The plug-in is reloaded in finally, even if the assertion fails, so the
                // following ping and later tests have a listener.
                _host.OnHost(() => PlugIn.LoadAssembly(typeof(MatrixGoldBridgePlugin).Assembly.Location));
            }
            Assert.True((bool)_host.Send(new { op = "ping" })["ok"]);
        }

        [Fact]
        public void ExecuteCompletesWithAReceipt()
        {
            _host.NewDocument();
            // Execute answers "queued" at once, and the outcome is read from the receipt. A
            // radius-5 circle at the origin gives bounds from (-5,-5,0) to (5,5,0).
            var queued = _host.Execute("_Circle 0,0,0 5", "Circle")["data"];
            Assert.Equal("queued", (string)queued["status"]);
            var receipt = _host.Data(new { op = "operation_status", requestId = (string)queued["requestId"] });
            Assert.Equal("completed", (string)receipt["status"]);
            Assert.Equal("Success", (string)receipt["nativeResult"]);
            var scene = _host.Data(new { op = "scene_summary" });
            Assert.Equal(1, (int)scene["objectCounts"]["Curve"]);
            Assert.Equal(new[] { -5.0, -5, 0 }, Values(scene["bounds"]["min"]));
            Assert.Equal(new[] { 5.0, 5, 0 }, Values(scene["bounds"]["max"]));
        }

        [Fact]
        public void PromptInputAnswersAWaitingCommand()
        {
            _host.NewDocument();
            // "_Line" with no points stops at "Start of line", and active_command ties that prompt
            // back to this requestId.
            string id = (string)_host.Execute("_Line", "Line")["data"]["requestId"];
            Assert.Equal("awaiting_input", (string)_host.Data(new { op = "operation_status", requestId = id })["status"]);
            var active = _host.Data(new { op = "active_command" });
            Assert.True((bool)active["active"]);
            Assert.Equal("Line", (string)active["commandName"]);
            Assert.Equal("Start of line", (string)active["prompt"]);
            Assert.Equal(id, (string)active["operationId"]);
            string history = (string)_host.Data(new { op = "command_history" })["history"];
            // This input is refused, and the unchanged history shows that nothing reached the
            // command line.
            Assert.False((bool)_host.Send(new { op = "prompt_input", text = "10 20", expectedState = _host.State() })["ok"]);
            Assert.Equal(history, (string)_host.Data(new { op = "command_history" })["history"]);
            // The first point leaves the line unfinished and the second ends it. "3,4" gets z = 0,
            // giving a max of (3,4,0).
            Assert.False((bool)_host.Data(new { op = "prompt_input", text = "0,0,0", expectedState = _host.State() })["completed"]);
            Assert.True((bool)_host.Data(new { op = "prompt_input", text = "3,4", expectedState = _host.State() })["completed"]);
            Assert.Equal("completed", (string)_host.Data(new { op = "operation_status", requestId = id })["status"]);
            var line = _host.Data(new { op = "list_objects" })["objects"].Single();
            Assert.Equal(new[] { 3.0, 4, 0 }, Values(line["bounds"]["max"]));
        }

        [Fact]
        public void CommandControlAcceptsTheDefaultAndCancels()
        {
            _host.NewDocument();
            _host.Execute("_Circle 1,1,0", "Circle");
            // "accept" takes the default radius. Bounds of (0,0,0) to (2,2,0) around the centre
            // (1,1,0) mean that radius is 1.
            Assert.True((bool)_host.Data(new { op = "command_control", action = "accept", expectedState = _host.State() })["completed"]);
            var circle = _host.Data(new { op = "list_objects" })["objects"].Single();
            Assert.Equal(new[] { 0.0, 0, 0 }, Values(circle["bounds"]["min"]));
            Assert.Equal(new[] { 2.0, 2, 0 }, Values(circle["bounds"]["max"]));

            string id = (string)_host.Execute("_Circle", "Circle")["data"]["requestId"];
            // A cancelled command gives a failed receipt with the native result Cancel.
            Assert.True((bool)_host.Data(new { op = "command_control", action = "cancel", expectedState = _host.State() })["completed"]);
            var receipt = _host.Data(new { op = "operation_status", requestId = id });
            Assert.Equal("failed", (string)receipt["status"]);
            Assert.Equal("Cancel", (string)receipt["nativeResult"]);
        }

        [Fact]
        public void ListObjectsFiltersByLayerAndType()
        {
            _host.NewDocument();
            _host.Execute("_Sphere 0,0,0 2", "Sphere");
            // The first sphere lands on Default. Making Metal::Shank current puts the circle and
            // the second sphere there, hence a count of 2.
            _host.Execute("-_Layer Metal::Shank", "Layer");
            _host.Execute("_Circle 0,0,0 3", "Circle");
            _host.Execute("_Sphere 0,0,0 4", "Sphere");
            Assert.Equal(2, (int)_host.Data(new { op = "list_objects", layer = "Metal::Shank" })["count"]);
            // The lowercase "shank" and "curve" still match the full layer path and the Curve
            // type.
            var curve = _host.Data(new { op = "list_objects", layer = "shank", objectType = "curve" })["objects"].Single();
            Assert.Equal("Metal::Shank", (string)curve["layer"]);
            Assert.Equal("ArcCurve", (string)curve["geometryType"]);
            var sphere = _host.Data(new { op = "list_objects", layer = "Default", objectType = "Brep" })["objects"].Single();
            Assert.True((bool)sphere["closed"]);
            Assert.Equal(new[] { 2.0, 2, 2 }, Values(sphere["bounds"]["max"]));
        }

        [Fact]
        public void SelectObjectsCountsWhatChanged()
        {
            _host.NewDocument();
            _host.Execute("_Circle 0,0,0 1", "Circle");
            _host.Execute("_Sphere 0,0,0 1", "Sphere");
            var ids = _host.Data(new { op = "list_objects" })["objects"].Select(o => (string)o["id"]).ToArray();
            // Each call reads a fresh expectedState, because the selection changes state between
            // calls.
            JToken Select(string mode, params string[] targets) => _host.Send(new { op = "select_objects", mode, ids = targets, expectedState = _host.State() });
            Assert.Equal(1, (int)Select("replace", ids[0])["data"]["changed"]);
            // Adding both ids counts only one change, since the first was already selected.
            // Removing it then leaves one selected.
            Assert.Equal(1, (int)Select("add", ids)["data"]["changed"]);
            var removed = Select("remove", ids[0])["data"];
            Assert.Equal(1, (int)removed["changed"]);
            Assert.Equal(1, (int)removed["selected"]);
            // A malformed id and an unknown id are each refused. The final selectedOnly list shows
            // that neither request changed the selection.
            Assert.False((bool)Select("replace", ids[0], "not-a-guid")["ok"]);
            Assert.False((bool)Select("replace", ids[0], Guid.NewGuid().ToString())["ok"]);
            var selected = _host.Data(new { op = "list_objects", selectedOnly = true })["objects"].Single();
            Assert.Equal(ids[1], (string)selected["id"]);
        }

        [Fact]
        public void DestructiveExecuteNeedsAFreshCheckpoint()
        {
            _host.NewDocument();
            _host.Execute("_Circle 0,0,0 1", "Circle");
            _host.Execute("_Circle 0,0,0 2", "Circle");
            _host.Send(new { op = "select_objects", objectType = "Curve", expectedState = _host.State() });
            var checkpoint = _host.Data(new { op = "checkpoint", label = "before-delete" });
            // The checkpoint file written with both curves selected is asserted to hold exactly
            // two lines.
            Assert.Equal(2, File.ReadAllLines((string)checkpoint["path"]).Length);
            string token = (string)checkpoint["checkpointToken"];
            // A destructive execute without a token is refused. With the token it runs and empties
            // the scene, and the same token is refused a second time.
            Assert.False((bool)_host.Execute("_Delete", "Delete", destructive: true)["ok"]);
            Assert.True((bool)_host.Execute("_Delete", "Delete", true, token)["ok"]);
            Assert.Equal(0, (int)_host.Data(new { op = "scene_summary" })["counts"]["objects"]);
            Assert.StartsWith("The checkpoint token was already used.", (string)_host.Execute("_Delete", "Delete", true, token)["error"]);
        }

        [Fact]
        public void CaptureViewportWritesAPngOfTheAskedSize()
        {
            // The file written must be a PNG of exactly the requested width and height.
            var data = _host.Data(new { op = "capture_viewport", width = 400, height = 300 });
            using (var image = Image.FromFile((string)data["path"]))
            {
                Assert.Equal(ImageFormat.Png, image.RawFormat);
                Assert.Equal(new Size(400, 300), image.Size);
            }
        }
    }
}
