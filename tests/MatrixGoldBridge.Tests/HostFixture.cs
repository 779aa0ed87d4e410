using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows.Forms;
using MatrixGoldBridge;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MatrixGoldBridge.Tests
{
    [CollectionDefinition("Host")]
    public sealed class HostCollection : ICollectionFixture<HostFixture> { }

    /// <summary>
    /// Does the host's part as RhinoHost does it: a UI thread with a message loop, a new document and
    /// the plug-in loaded through the stand-in's loader. Requests go through the plug-in's pipe.
    /// </summary>
    public sealed class HostFixture : IDisposable
    {
        private Control _host;
        private Thread _thread;
        private NamedPipeClientStream _pipe;
        private StreamReader _reader;
        private StreamWriter _writer;

        public HostFixture()
        {
            using (var ready = new ManualResetEventSlim())
            {
                _thread = new Thread(() =>
                {
                    _host = RhinoHost.Program.Start(typeof(MatrixGoldBridgePlugin).Assembly.Location);
                    ready.Set();
                    Application.Run();
                }) { IsBackground = true };
                _thread.SetApartmentState(ApartmentState.STA);
                _thread.Start();
                ready.Wait();
            }
        }

        /// <summary>Runs the action on the host's UI thread.</summary>
        public T OnHost<T>(Func<T> action) => (T)_host.Invoke(action);

        public void Disconnect()
        {
            _pipe?.Dispose();
            _pipe = null;
        }

        public JObject Send(object request) => Send(JsonConvert.SerializeObject(request));

        public JObject Send(string line)
        {
            if (_pipe == null)
            {
                _pipe = new NamedPipeClientStream(".", MatrixGoldBridgePlugin.PipeName, PipeDirection.InOut);
                _pipe.Connect(5000);
                _reader = new StreamReader(_pipe);
                _writer = new StreamWriter(_pipe) { AutoFlush = true, NewLine = "\n" };
            }
            _writer.WriteLine(line);
            return JObject.Parse(_reader.ReadLine());
        }

        /// <summary>Cancels a command still waiting, then opens a new empty document; returns its serial.</summary>
        public uint NewDocument() => OnHost(() =>
        {
            RhinoApp.SendKeystrokes("!", true);
            return RhinoDoc.OpenNew().RuntimeSerialNumber;
        });

        /// <summary>The expectedState guard, taken from active_command as a controller takes it.</summary>
        public JObject State()
        {
            var data = Send(new { op = "active_command" })["data"];
            return new JObject { ["documentSerial"] = data["documentSerial"], ["commandEpoch"] = data["epoch"], ["active"] = data["active"], ["prompt"] = data["prompt"] };
        }

        public JObject Execute(string script, string expectedCommand, bool destructive = false, string checkpointToken = null) => Send(new
        {
            op = "execute", script, expectedCommand, destructive, checkpointToken,
            requestId = Guid.NewGuid().ToString("N"),
            expectedState = State()
        });

        public JToken Data(object request) => Send(request)["data"];

        public void Dispose()
        {
            Disconnect();
            _host.Invoke(new Action(RhinoHost.Program.Stop));
            _thread.Join();
        }
    }
}
