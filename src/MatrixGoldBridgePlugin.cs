/*
 * Runs a Rhino plug-in that starts at Rhino startup and launches a background named-pipe listener
 * that serves one client at a time. Each newline-terminated UTF-8 JSON request is parsed and
 * handed to a BridgeDispatcher, and its JObject reply is written back as one line. A failing
 * request gets an {ok:false, error} reply and the connection stays open. Load, listener and
 * request errors are appended as JSON lines to a per-day log under the local application data
 * folder. On Windows an ACL limits the pipe to the current user. RhinoCompatibility gathers
 * RhinoCommon calls whose overloads or signatures need care, such as running a script only against
 * a given document serial.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Rhino;
using Rhino.DocObjects;
using Rhino.PlugIns;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MatrixGoldBridge
{
    /// <summary>
    /// Writes one JSON object per line. Entries from any thread go through Write, which serializes
    /// appends with Gate and swallows every exception, so a logging failure never reaches the
    /// caller.
    /// </summary>
    internal static class BridgeLog
    {
        private static readonly object Gate = new object();

        /// <summary>
        /// Recomputed on each access; the folder itself is created lazily in Write rather than
        /// here.
        /// </summary>
        private static string LogDirectory
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "MatrixGoldBridge",
                    "logs");
            }
        }

        /// <summary>
        /// details is serialized as-is by Json.NET, so passing null writes a null details field.
        /// </summary>
        internal static void Event(string eventName, object details = null)
        {
            Write(new
            {
                time = DateTime.UtcNow.ToString("O"),
                level = "info",
                @event = eventName,
                details = details
            });
        }

        /// <summary>
        /// Stores error.ToString(), so the stack trace and any inner exceptions land in the log,
        /// not just the message.
        /// </summary>
        internal static void Error(string eventName, Exception error)
        {
            Write(new
            {
                time = DateTime.UtcNow.ToString("O"),
                level = "error",
                @event = eventName,
                error = error.ToString()
            });
        }

        private static void Write(object value)
        {
            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(LogDirectory);
                    // The file name comes from the UTC date at write time, so entries roll over to
                    // a new file at UTC midnight rather than local midnight.
                    string path = Path.Combine(
                        LogDirectory,
                        string.Format("bridge-{0:yyyyMMdd}.jsonl", DateTime.UtcNow));
                    // AppendAllText opens, appends and closes the file for each entry, so no
                    // handle is held between calls; the lock keeps two threads from interleaving
                    // lines in the same file.
                    File.AppendAllText(
                        path,
                        JsonConvert.SerializeObject(value) + Environment.NewLine);
                }
            }
            catch
            {
                // Logging must never interfere with the Rhino loader.
            }
        }
    }

    /// <summary>
    /// Loaded at startup; owns the dispatcher and the pipe server for its lifetime and tears both
    /// down in OnShutdown.
    /// </summary>
    public sealed class MatrixGoldBridgePlugin : PlugIn
    {
        /// <summary>
        /// Set by the constructor and cleared in OnShutdown, so it is null once the plug-in has
        /// shut down.
        /// </summary>
        internal static MatrixGoldBridgePlugin Instance { get; private set; }
        /// <summary>
        /// Clients must connect with exactly this pipe name.
        /// </summary>
        internal const string PipeName = "MatrixGoldBridge_v1";

        private PipeBridgeServer _server;
        private BridgeDispatcher _dispatcher;

        public MatrixGoldBridgePlugin()
        {
            Instance = this;
        }

        public override PlugInLoadTime LoadTime
        {
            get { return PlugInLoadTime.AtStartup; }
        }

        /// <summary>
        /// Start only queues the listener task, so errors from creating the pipe surface in the
        /// listener's log, not here. This catch covers constructing the dispatcher and server and
        /// scheduling the task, and reports such failures to Rhino with a dialog.
        /// </summary>
        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            try
            {
                // Created first because the server takes the dispatcher in its constructor.
                _dispatcher = new BridgeDispatcher();
                _server = new PipeBridgeServer(PipeName, _dispatcher);
                _server.Start();
                RhinoApp.WriteLine("MatrixGold Bridge listening locally on " + PipeName + ".");
                return LoadReturnCode.Success;
            }
            catch (Exception error)
            {
                errorMessage = error.ToString();
                BridgeLog.Error("plugin_load_failed", error);
                return LoadReturnCode.ErrorShowDialog;
            }
        }

        /// <summary>
        /// The server is disposed before the dispatcher, so the listener is cancelled, and given up
        /// to two seconds to stop, before the object it dispatches to is disposed.
        /// </summary>
        protected override void OnShutdown()
        {
            if (_server != null)
            {
                _server.Dispose();
                _server = null;
            }
            if (_dispatcher != null)
            {
                _dispatcher.Dispose();
                _dispatcher = null;
            }
            Instance = null;
            base.OnShutdown();
        }
    }

    /// <summary>
    /// Owns one listener task and the cancellation source that stops it; one pipe instance exists
    /// at a time, so clients are served one after another.
    /// </summary>
    internal sealed class PipeBridgeServer : IDisposable
    {
        private readonly string _pipeName;
        private readonly BridgeDispatcher _dispatcher;
        /// <summary>
        /// Cancelled by Dispose; both the wait for a client and the request loop observe it.
        /// </summary>
        private readonly CancellationTokenSource _shutdown = new CancellationTokenSource();
        private Task _listenTask;

        internal PipeBridgeServer(string pipeName, BridgeDispatcher dispatcher)
        {
            _pipeName = pipeName;
            _dispatcher = dispatcher;
        }

        internal void Start()
        {
            // Task.Run moves the accept and read loop off the calling Rhino thread.
            _listenTask = Task.Run(() => ListenLoopAsync(_shutdown.Token));
        }

        /// <summary>
        /// Each outer iteration creates a fresh pipe instance and waits for one client. It serves
        /// requests on that connection until the client disconnects or ends the stream, then
        /// disposes the pipe and loops to accept the next client.
        /// </summary>
        private async Task ListenLoopAsync(CancellationToken cancellationToken)
        {
            BridgeLog.Event("pipe_listener_started", new { pipe = _pipeName });
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    using (NamedPipeServerStream pipe = CreateCurrentUserPipe())
                    {
                        // WaitForConnectionAsync is called without a token, so cancellation is
                        // delivered by disposing the pipe from this callback, which makes the
                        // pending wait throw ObjectDisposedException.
                        using (CancellationTokenRegistration cancellation = cancellationToken.Register(
                            delegate
                            {
                                try { pipe.Dispose(); }
                                catch { }
                            }))
                        {
                            try
                            {
                                await pipe.WaitForConnectionAsync().ConfigureAwait(false);
                            }
                            catch (ObjectDisposedException) when (cancellationToken.IsCancellationRequested)
                            {
                                // Leaves the outer while loop and ends the listener; the using
                                // blocks dispose the registration and the pipe on the way out.
                                break;
                            }
                        }
                        // leaveOpen is true on both reader and writer so disposing them does not
                        // close the pipe, which the outer using owns. The BOM-less UTF-8 encoding
                        // writes no preamble ahead of the first reply. AutoFlush sends each reply
                        // as soon as it is written, and NewLine "\n" keeps replies
                        // newline-delimited on every platform.
                        using (StreamReader reader = new StreamReader(
                            pipe,
                            new UTF8Encoding(false),
                            false,
                            16384,
                            true))
                        using (StreamWriter writer = new StreamWriter(
                            pipe,
                            new UTF8Encoding(false),
                            16384,
                            true)
                        { AutoFlush = true, NewLine = "\n" })
                        {
                            while (pipe.IsConnected && !cancellationToken.IsCancellationRequested)
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                string line = await reader.ReadLineAsync().ConfigureAwait(false);
                                // null means the client closed its end; leave the read loop and go
                                // back to accepting a new client.
                                if (line == null) break;
                                JObject response;
                                try
                                {
                                    // The limit counts characters of the already-read line (131072
                                    // = 128 × 1024). An oversized line gets an error reply, but
                                    // the connection stays open.
                                    if (line.Length > 131072) throw new InvalidOperationException(
                                        "Bridge request exceeded 128 KiB.");
                                    JObject request = JObject.Parse(line);
                                    response = await _dispatcher.DispatchAsync(
                                        request,
                                        cancellationToken).ConfigureAwait(false);
                                }
                                catch (Exception error)
                                {
                                    // Any parse or dispatch exception becomes
                                    // {"ok":false,"error":message} for this line only, so one bad
                                    // request does not drop the client.
                                    BridgeLog.Error("request_failed", error);
                                    response = new JObject
                                    {
                                        ["ok"] = false,
                                        ["error"] = error.Message
                                    };
                                }
                                // Formatting.None keeps the whole reply on a single line, which
                                // the line-delimited exchange depends on.
                                await writer.WriteLineAsync(response.ToString(Formatting.None)).ConfigureAwait(false);
                            }
                        }
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // Reached through ThrowIfCancellationRequested or a dispatch cancelled during
                    // shutdown; ends the listener.
                    break;
                }
                catch (IOException error) when (IsClientDisconnect(error))
                {
                    // A client vanishing mid-exchange is logged as an event rather than an error,
                    // and the loop goes straight back to waiting for the next client.
                    BridgeLog.Event("pipe_client_disconnected", new { reason = error.Message });
                }
                catch (Exception error)
                {
                    // Other failures, such as CreateCurrentUserPipe throwing, are logged and
                    // retried after 500 ms so a persistent fault does not spin the loop.
                    // Cancellation during that delay ends the listener.
                    BridgeLog.Error("pipe_listener_error", error);
                    try
                    {
                        await Task.Delay(500, cancellationToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) { break; }
                }
            }
            BridgeLog.Event("pipe_listener_stopped");
        }

        /// <summary>
        /// Classifies by case-insensitive substring of the exception message. A message containing
        /// none of the four phrases falls through to the general error handler with its 500 ms
        /// backoff.
        /// </summary>
        private static bool IsClientDisconnect(IOException error)
        {
            string message = error.Message ?? string.Empty;
            return message.IndexOf("pipe is broken", StringComparison.OrdinalIgnoreCase) >= 0 ||
                message.IndexOf("pipe has been ended", StringComparison.OrdinalIgnoreCase) >= 0 ||
                message.IndexOf("pipe is being closed", StringComparison.OrdinalIgnoreCase) >= 0 ||
                message.IndexOf("connection reset", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Cancels the token, waits up to two seconds for the loop to finish and ignores any
        /// exception from the wait. If the loop is still running after that time, Dispose returns
        /// anyway and disposes the token source.
        /// </summary>
        public void Dispose()
        {
            _shutdown.Cancel();
            try
            {
                if (_listenTask != null) _listenTask.Wait(TimeSpan.FromSeconds(2.0));
            }
            catch { }
            _shutdown.Dispose();
        }

        private NamedPipeServerStream CreateCurrentUserPipe()
        {
            // Elsewhere there is no Windows ACL; Mono serves the pipe as a Unix socket in /tmp.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous, 16384, 16384);
            // On Windows the pipe gets an explicit security descriptor that names the process's
            // current user as both owner and sole grantee.
            SecurityIdentifier currentUser = WindowsIdentity.GetCurrent().User;
            if (currentUser == null)
            {
                throw new InvalidOperationException("Unable to resolve the current Windows user.");
            }

            PipeSecurity security = new PipeSecurity();
            security.SetOwner(currentUser);
            // Protects the ACL from inheritance and discards inherited rules, so the single allow
            // rule added below is the only access granted.
            security.SetAccessRuleProtection(true, false);
            // Grants reading and writing of data and attributes, reading permissions, and creating
            // new instances, but not ChangePermissions or TakeOwnership.
            security.AddAccessRule(new PipeAccessRule(
                currentUser,
                PipeAccessRights.ReadData |
                    PipeAccessRights.WriteData |
                    PipeAccessRights.ReadAttributes |
                    PipeAccessRights.WriteAttributes |
                    PipeAccessRights.ReadExtendedAttributes |
                    PipeAccessRights.WriteExtendedAttributes |
                    PipeAccessRights.CreateNewInstance |
                    PipeAccessRights.ReadPermissions,
                AccessControlType.Allow));

            // maxNumberOfServerInstances is 1, so only one pipe with this name exists at a time.
            // The 16 KiB in and out buffers match the reader and writer buffer sizes.
            return new NamedPipeServerStream(
                _pipeName,
                PipeDirection.InOut,
                1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,
                16384,
                16384,
                security);
        }
    }

    /// <summary>
    /// Static wrappers around RhinoCommon members so document serials, script runs, object lookup
    /// and history queries go through one place.
    /// </summary>
    internal static class RhinoCompatibility
    {
        // RhinoDoc.RuntimeSerialNumber identifies the open document;
        // a missing document yields 0.
        internal static uint DocumentSerial(RhinoDoc doc)
        { return doc == null ? 0u : doc.RuntimeSerialNumber; }
        /// <summary>
        /// Takes the serial from command event args so Begin and End observations can be compared
        /// with DocumentSerial values.
        /// </summary>
        internal static uint CommandDocumentSerial(Rhino.Commands.CommandEventArgs args)
        { return args.DocumentRuntimeSerialNumber; }
        internal static bool RunScript(uint serial, string script)
        {
            // Revalidate immediately before the RunScript overload that
            // accepts an unsigned runtime-document serial.
            if (DocumentSerial(RhinoDoc.ActiveDoc) != serial) return false;
            // The final argument echoes the script to the command line.
            return RhinoApp.RunScript(serial, script, true);
        }
        internal static RhinoObject FindObject(RhinoDoc doc, Guid id)
        {
            // The object table hides the inherited CommonComponentTable
            // method. Select the inherited overload explicitly.
            return ((Rhino.FileIO.CommonComponentTable<RhinoObject>)doc.Objects).FindId(id);
        }
        /// <summary>
        /// Reads the global history setting for whether the next command records history.
        /// </summary>
        internal static bool? RecordNextCommand()
        {
            return Rhino.ApplicationSettings.HistorySettings.RecordNextCommand;
        }
        /// <summary>
        /// Counts history records in the document's object table; doc must be non-null.
        /// </summary>
        internal static int? HistoryRecordCount(RhinoDoc doc)
        {
            return doc.Objects.HistoryRecordCount;
        }
        /// <summary>
        /// Reports whether the object carries a history record.
        /// </summary>
        internal static bool? HasHistory(RhinoObject obj)
        {
            return obj.HasHistoryRecord();
        }
    }
}
