/*
 * Routes JSON requests by their op name to handlers that read or change the active Rhino document,
 * and runs Rhino calls on the UI thread by posting them through a hidden Windows Forms control.
 * Read-only ops report document, object, history and prompt state. Mutating ops (selection, prompt
 * input, command control, script execution) first compare the caller's expectedState with the live
 * document serial, command epoch, active flag and prompt, and refuse on any mismatch. Destructive
 * scripts also need an unused checkpoint token, which the checkpoint op issues after writing a
 * full 3dm copy. Script runs are queued and tracked by an OperationTracker keyed by requestId, and
 * clients poll that tracker through operation_status.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

namespace MatrixGoldBridge
{
    internal sealed class BridgeDispatcher : IDisposable
    {
        /// <summary>
        /// Receipts issued by CheckpointCore, keyed by their token. An entry is replaced rather
        /// than edited when it is marked used, and CleanupReceipts removes entries older than two
        /// hours.
        /// </summary>
        private readonly ConcurrentDictionary<string, CheckpointReceipt> _checkpoints = new ConcurrentDictionary<string, CheckpointReceipt>();
        private readonly OperationTracker _operations = new OperationTracker();
        /// <summary>
        /// Random for each dispatcher instance and reported by ping and status, so a different
        /// value means a different dispatcher.
        /// </summary>
        private readonly string _sessionId = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Never shown. It serves only as the BeginInvoke target, so queued delegates run on the
        /// message loop of the thread that constructed the dispatcher.
        /// </summary>
        private readonly Control _ui = new Control();
        /// <summary>
        /// Cancelled in Dispose. OnUiThread registers on it to release awaiting callers, and checks
        /// it before running queued work.
        /// </summary>
        private readonly CancellationTokenSource _shutdown = new CancellationTokenSource();

        internal BridgeDispatcher()
        {
            // Reading Handle forces the window handle to be created now, on the constructing
            // thread. BeginInvoke throws on a control without a handle, and the handle ties the
            // control to this thread.
            _ = _ui.Handle;
        }

        /// <summary>
        /// Immutable receipt for one checkpoint file. MarkUsed returns a copy with Used set, which
        /// the caller stores back under the same token.
        /// </summary>
        private sealed class CheckpointReceipt
        {
            internal CheckpointReceipt(string token, uint documentSerial, string path, DateTime createdUtc, bool used)
            {
                Token = token;
                DocumentSerial = documentSerial;
                Path = path;
                CreatedUtc = createdUtc;
                Used = used;
            }

            internal string Token { get; }
            internal uint DocumentSerial { get; }
            internal string Path { get; }
            internal DateTime CreatedUtc { get; }
            internal bool Used { get; }
            internal CheckpointReceipt MarkUsed() => new CheckpointReceipt(Token, DocumentSerial, Path, CreatedUtc, true);
        }

        /// <summary>
        /// Result of WaitForCommandAsync. Completed and CommandActive describe the last polled
        /// state, and TimedOut says whether the polling window ran out before a decision was
        /// reached.
        /// </summary>
        private sealed class CommandWaitResult
        {
            internal CommandWaitResult(bool completed, bool commandActive, bool timedOut, long elapsedMs, string historyTail)
            {
                Completed = completed;
                CommandActive = commandActive;
                TimedOut = timedOut;
                ElapsedMs = elapsedMs;
                HistoryTail = historyTail;
            }

            internal bool Completed { get; }
            internal bool CommandActive { get; }
            internal bool TimedOut { get; }
            internal long ElapsedMs { get; }
            internal string HistoryTail { get; }
        }

        /// <summary>
        /// Counts as active when Rhino reports a running command, or when
        /// OperationTracker.IsIdlePrompt does not accept the current prompt text, so a non-idle
        /// prompt alone is enough.
        /// </summary>
        private static bool IsActive() => Command.InCommand() || !OperationTracker.IsIdlePrompt(RhinoApp.CommandPrompt);

        public void Dispose()
        {
            // Cancelling first makes pending OnUiThread awaits finish as cancelled, and makes
            // delegates still queued skip their action, before the control is disposed.
            _shutdown.Cancel();
            _operations.Dispose();
            _ui.Dispose();
        }

        /// <summary>
        /// A missing or blank op makes RequiredString throw ArgumentException to the caller instead
        /// of returning a Fail envelope. Every case yields an object with an ok flag, and only op
        /// and that flag are logged for the response.
        /// </summary>
        internal async Task<JObject> DispatchAsync(JObject request, CancellationToken cancellationToken)
        {
            string op = RequiredString(request, "op");
            BridgeLog.Event("request", new { op, request });
            JObject response;
            switch (op)
            {
                case "ping":
                    // Answered directly on the calling thread with no UI-thread hop, so it needs
                    // no Rhino document.
                    response = Ok(new { version = "0.4.0", sessionId = _sessionId, session = MatrixGoldBridgePlugin.PipeName });
                    break;
                case "status": response = await OnUiThread(StatusCore).ConfigureAwait(false); break;
                case "operation_status": response = await OnUiThread(() => OperationStatusCore(request)).ConfigureAwait(false); break;
                case "scene_summary": response = await OnUiThread(SceneSummaryCore).ConfigureAwait(false); break;
                case "list_objects": response = await OnUiThread(() => ListObjectsCore(request)).ConfigureAwait(false); break;
                case "select_objects": response = await OnUiThread(() => SelectObjectsCore(request)).ConfigureAwait(false); break;
                case "command_history": response = await OnUiThread(() => CommandHistoryCore(request)).ConfigureAwait(false); break;
                case "active_command": response = await OnUiThread(ActiveCommandCore).ConfigureAwait(false); break;
                case "checkpoint": response = await OnUiThread(() => CheckpointCore(request)).ConfigureAwait(false); break;
                // These three ops hop to the UI thread themselves, because they mix UI-thread work
                // with waiting or background queuing.
                case "execute": response = await ExecuteAsync(request, cancellationToken).ConfigureAwait(false); break;
                case "prompt_input": response = await PromptInputAsync(request, cancellationToken).ConfigureAwait(false); break;
                case "command_control": response = await CommandControlAsync(request, cancellationToken).ConfigureAwait(false); break;
                case "capture_viewport": response = await OnUiThread(() => CaptureViewportCore(request)).ConfigureAwait(false); break;
                // This op is refused unconditionally.
                case "click_world_point": response = Fail("Direct mouse injection is disabled in Ghost CAD."); break;
                default: response = Fail("Unknown bridge operation: " + op); break;
            }
            BridgeLog.Event("response", new { op, ok = response.Value<bool?>("ok") });
            return response;
        }

        /// <summary>
        /// Reports the bridge identity, its fixed capability strings, the current operation
        /// snapshot, the document state and the history-recording settings. It fails only when no
        /// document is open.
        /// </summary>
        private JObject StatusCore()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return Fail("No active Rhino document.");
            return Ok(new
            {
                version = "0.4.0",
                sessionId = _sessionId,
                bridgeAssembly = typeof(BridgeDispatcher).Assembly.Location,
                bridgeVersion = typeof(BridgeDispatcher).Assembly.GetName().Version?.ToString(),
                capabilities = new[]
                {
                    "operation-receipts-v1", "atomic-prompt-guards-v1",
                    "strict-selection-v1", "ghost-cad-host-v1"
                },
                operation = _operations.CurrentSnapshot(),
                rhinoVersion = RhinoApp.Version.ToString(),
                buildDate = RhinoApp.BuildDate.ToString("O"),
                document = DocumentState(doc),
                activeCommand = IsActive(),
                history = new { enabled = ApplicationSettings.HistorySettings.RecordingEnabled, nextCommand = RhinoCompatibility.RecordNextCommand(), update = ApplicationSettings.HistorySettings.UpdateEnabled }
            });
        }

        /// <summary>
        /// Counts live objects, selected objects, history records and layers that are not deleted.
        /// It also unions every object's bounding box, starting from an empty box.
        /// </summary>
        private static JObject SceneSummaryCore()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return Fail("No active Rhino document.");
            var objects = LiveObjects(doc).ToArray();
            // IsSelected returns an int, and any nonzero value is counted as selected.
            int selected = objects.Count(o => o.IsSelected(false) != 0);
            // Buckets by type name and sorts the keys, e.g. three breps and two curves give
            // {"Brep":3,"Curve":2}.
            var byType = objects.GroupBy(o => o.ObjectType.ToString()).OrderBy(g => g.Key).ToDictionary(g => g.Key, g => g.Count());
            BoundingBox box = BoundingBox.Empty;
            // With no objects the box stays empty and invalid, and BoxJson then reports bounds as
            // null.
            foreach (var obj in objects) box.Union(obj.Geometry.GetBoundingBox(true));
            return Ok(new { document = DocumentState(doc), counts = new { objects = objects.Length, selected, history = RhinoCompatibility.HistoryRecordCount(doc), layers = doc.Layers.Count(layer => !layer.IsDeleted) }, objectCounts = byType, bounds = BoxJson(box) });
        }

        /// <summary>
        /// Filters compose lazily over the live objects in the order layer, type, then selection,
        /// and at most limit items are serialized.
        /// </summary>
        private static JObject ListObjectsCore(JObject request)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return Fail("No active Rhino document.");
            string layerFilter = OptionalString(request, "layer");
            string typeFilter = OptionalString(request, "objectType");
            bool selectedOnly = request.Value<bool?>("selectedOnly") == true;
            // The default is 200. A limit of 5000 clamps to 2000, and 0 or a negative value clamps
            // to 1.
            int limit = Clamp(request.Value<int?>("limit") ?? 200, 1, 2000);
            IEnumerable<RhinoObject> objects = LiveObjects(doc);
            if (!String.IsNullOrWhiteSpace(layerFilter)) objects = objects.Where(o => LayerMatches(doc, o, layerFilter));
            if (!String.IsNullOrWhiteSpace(typeFilter)) objects = objects.Where(o => String.Equals(o.ObjectType.ToString(), typeFilter, StringComparison.OrdinalIgnoreCase));
            if (selectedOnly) objects = objects.Where(o => o.IsSelected(false) != 0);
            var items = objects.Take(limit).Select(o => ObjectJson(doc, o)).ToArray();
            // truncated is true whenever the returned count reaches limit, including when exactly
            // limit objects matched.
            return Ok(new { count = items.Length, truncated = items.Length == limit, objects = items });
        }

        /// <summary>
        /// Changes the selection all-or-nothing. It checks the guards, then parses every id and
        /// adds filter matches, then verifies every target before any selection call is made.
        /// </summary>
        private JObject SelectObjectsCore(JObject request)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return Fail("No active Rhino document.");
            string stateError = ValidateExpectedState(request);
            if (stateError != null) return Fail(stateError);
            // Committed selection mutations must not run while Rhino's canonical
            // prompt state is busy or transitioning.
            if (IsActive() || _operations.HasPending)
                return Fail("Document selection cannot satisfy an active command pick. Finish/reconcile the active operation first.");
            string mode = (OptionalString(request, "mode") ?? "replace").ToLowerInvariant();
            if (mode != "replace" && mode != "add" && mode != "remove") return Fail("mode must be replace, add, or remove.");
            // The set drops duplicates, so requested counts distinct objects.
            HashSet<Guid> requested = new HashSet<Guid>();
            if (request["ids"] is JArray ids)
                foreach (var token in ids)
                    if (Guid.TryParse(token?.ToString(), out Guid id)) requested.Add(id);
                    else return Fail("Invalid object GUID; no selection changed.");
            string layerFilter = OptionalString(request, "layer");
            string typeFilter = OptionalString(request, "objectType");
            // Filter matches are added to any explicit ids, and both filters must hold when both
            // are given.
            if (!String.IsNullOrWhiteSpace(layerFilter) || !String.IsNullOrWhiteSpace(typeFilter))
            {
                foreach (var obj in LiveObjects(doc))
                {
                    if (!String.IsNullOrWhiteSpace(layerFilter) && !LayerMatches(doc, obj, layerFilter)) continue;
                    if (!String.IsNullOrWhiteSpace(typeFilter) && !String.Equals(obj.ObjectType.ToString(), typeFilter, StringComparison.OrdinalIgnoreCase)) continue;
                    requested.Add(obj.Id);
                }
            }
            // An empty set is allowed only for replace with an explicit empty ids array, which
            // simply clears the selection. For example, add with ids [] fails, and replace with a
            // filter that matches nothing and no ids array fails.
            if (requested.Count == 0 && !(mode == "replace" && request["ids"] is JArray emptyIds && emptyIds.Count == 0))
                return Fail("No object IDs or matching layer/type filter were supplied.");
            // Every target is checked before any change, so one hidden, locked, deleted or missing
            // object aborts with the selection untouched.
            foreach (Guid id in requested)
            {
                var obj = RhinoCompatibility.FindObject(doc, id);
                if (obj == null || obj.IsDeleted || obj.IsHidden || obj.IsLocked)
                    return Fail("Requested object is missing, hidden, or locked; no selection changed: " + id);
            }
            if (mode == "replace") doc.Objects.UnselectAll();
            int changed = 0;
            foreach (Guid id in requested)
            {
                // Select(id, false) deselects. changed counts only the calls that report success,
                // so it can be lower than requested.
                if (mode == "remove" ? doc.Objects.Select(id, false) : doc.Objects.Select(id, true)) changed++;
            }
            doc.Views.Redraw();
            return Ok(new { mode, requested = requested.Count, changed, selected = doc.Objects.GetSelectedObjects(false, false).Count() });
        }

        /// <summary>
        /// Returns the last maxCharacters characters of the history. The default is 12000 and the
        /// value is clamped to 256..100000, so a request for 100 returns up to 256 characters.
        /// </summary>
        private static JObject CommandHistoryCore(JObject request)
        {
            int max = Clamp(request.Value<int?>("maxCharacters") ?? 12000, 256, 100000);
            string text = RhinoApp.CommandHistoryWindowText ?? String.Empty;
            if (text.Length > max) text = text.Substring(text.Length - max);
            return Ok(new { history = text, returnedCharacters = text.Length });
        }

        /// <summary>
        /// operationId is reported only while the latest snapshot is neither completed nor failed.
        /// The history tail is capped by Tail at 6000 characters.
        /// </summary>
        private JObject ActiveCommandCore()
        {
            string history = RhinoApp.CommandHistoryWindowText ?? String.Empty;
            var snapshot = _operations.CurrentSnapshot();
            return Ok(new
            {
                active = IsActive(),
                documentSerial = RhinoCompatibility.DocumentSerial(RhinoDoc.ActiveDoc),
                commandName = _operations.CurrentCommand,
                commandId = _operations.CurrentCommandId,
                epoch = _operations.CommandEpoch,
                operationId = snapshot != null && snapshot.Status != "completed" && snapshot.Status != "failed" ? snapshot.RequestId : null,
                prompt = RhinoApp.CommandPrompt ?? String.Empty,
                historyTail = Tail(history)
            });
        }

        private JObject CheckpointCore(JObject request)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return Fail("No active Rhino document.");
            // Only Command.InCommand is checked here, not the prompt-based IsActive test.
            if (Command.InCommand()) return Fail("Finish or cancel the active Rhino command before creating a checkpoint.");
            string label = SanitizeFilePart(OptionalString(request, "label") ?? "checkpoint");
            // An untitled document has no name, so the sanitized name is empty and becomes
            // "Untitled".
            string docName = SanitizeFilePart(Path.GetFileNameWithoutExtension(doc.Name ?? String.Empty) ?? String.Empty);
            if (String.IsNullOrWhiteSpace(docName)) docName = "Untitled";
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "MatrixGoldBridge", "Checkpoints", docName);
            Directory.CreateDirectory(folder);
            // Local time stamp (yyyyMMdd-HHmmss), sanitized label and a fresh GUID, so two
            // checkpoints with the same label in the same second still get distinct files.
            string path = Path.Combine(folder, $"{DateTime.Now:yyyyMMdd-HHmmss}-{label}-{Guid.NewGuid():N}.3dm");
            // UpdateDocumentPath false keeps the open document bound to its own path instead of
            // the checkpoint file. The remaining options keep history, user data, meshes and
            // bitmaps and suppress any dialog.
            var options = new FileWriteOptions
            {
                UpdateDocumentPath = false,
                WriteSelectedObjectsOnly = false,
                IncludeRenderMeshes = true,
                IncludePreviewImage = true,
                IncludeBitmapTable = true,
                IncludeHistory = true,
                WriteGeometryOnly = false,
                WriteUserData = true,
                SuppressDialogBoxes = true,
                SuppressAllInput = true
            };
            // The file must also exist on disk, and no token is issued unless both checks pass.
            if (!doc.WriteFile(path, options) || !File.Exists(path))
                return Fail("Rhino did not create the recovery checkpoint.");
            string token = Guid.NewGuid().ToString("N");
            // The serial is recorded so ValidateCheckpoint can refuse the token on a different
            // document.
            _checkpoints[token] = new CheckpointReceipt(token, RhinoCompatibility.DocumentSerial(doc), path, DateTime.UtcNow, false);
            // Pruning happens only when a new checkpoint is created.
            CleanupReceipts();
            // The 30-minute expiry mirrors the window checked in ValidateCheckpoint.
            return Ok(new { checkpointToken = token, path, documentSerial = RhinoCompatibility.DocumentSerial(doc), expiresUtc = DateTime.UtcNow.AddMinutes(30).ToString("O"), note = "Full 3DM recovery checkpoint; this is not MatrixGold's Job Bag command." });
        }

        private JObject OperationStatusCore(JObject request)
        {
            string requestId = RequiredString(request, "requestId");
            var snapshot = _operations.Snapshot(requestId);
            // An unknown requestId is refused, and the message tells the client not to resend the
            // mutation.
            if (snapshot != null) return Ok(snapshot);
            return Fail("Unknown operation receipt; do not retry its mutation.");
        }

        /// <summary>
        /// Returns null when the caller's view matches the live state, or else the reason for
        /// refusal. documentSerial, active and prompt are mandatory because a missing value
        /// compares as null and never equals the live value. commandEpoch is checked only when
        /// present. prompt is compared with the trimmed current prompt.
        /// </summary>
        private string ValidateExpectedState(JObject request)
        {
            var expected = request["expectedState"] as JObject;
            if (expected == null) return "This bridge requires a current controller with atomic expected-state guards.";
            var doc = RhinoDoc.ActiveDoc;
            if (expected.Value<uint?>("documentSerial") != RhinoCompatibility.DocumentSerial(doc))
                return "Active document changed; no input was sent.";
            if (expected.Value<long?>("commandEpoch") is long epoch && epoch != _operations.CommandEpoch)
                return "Command epoch changed; no input was sent.";
            if (expected.Value<bool?>("active") != IsActive() || expected.Value<string>("prompt") != (RhinoApp.CommandPrompt ?? String.Empty).Trim())
                return "Command prompt changed; no input was sent.";
            return null;
        }

        /// <summary>
        /// Validates the macro and guards, then reserves the operation on the UI thread and queues
        /// the script run. It returns the queued receipt right away without waiting for the
        /// command, so progress has to be read through operation_status.
        /// </summary>
        private async Task<JObject> ExecuteAsync(JObject request, CancellationToken cancellationToken)
        {
            string script = RequiredString(request, "script").Trim();
            string requestId = RequiredString(request, "requestId");
            string expectedCommand = RequiredString(request, "expectedCommand");
            // A single line with no CR or LF, 1 to 4096 characters after trimming.
            if (script.Length == 0 || script.Length > 4096 || script.IndexOf('\r') >= 0 || script.IndexOf('\n') >= 0)
                return Fail("script must be a single command macro of 1 to 4096 characters.");
            // The declared command must match the script once both are passed through
            // NormalizeCommand.
            if (OperationTracker.NormalizeCommand(script) != OperationTracker.NormalizeCommand(expectedCommand))
                return Fail("Expected command does not match the dispatched script.");
            bool destructive = request.Value<bool?>("destructive") == true;
            string checkpointToken = OptionalString(request, "checkpointToken");
            // The guard check, checkpoint check, Prepare and token consumption all run in one
            // UI-thread callback, so no other queued UI work can run between them.
            var prepared = await OnUiThread(() =>
            {
                var doc = RhinoDoc.ActiveDoc;
                string stateError = ValidateExpectedState(request);
                if (stateError != null || doc == null) return Fail(stateError ?? "No active document.");
                if (destructive)
                {
                    string checkpointError = ValidateCheckpoint(checkpointToken, RhinoCompatibility.DocumentSerial(doc));
                    if (checkpointError != null) return Fail(checkpointError);
                }
                string operationError = _operations.Prepare(requestId, expectedCommand, RhinoCompatibility.DocumentSerial(doc));
                if (operationError != null) return Fail(operationError);
                // The token is marked used only after Prepare succeeds, so a refused operation
                // leaves the checkpoint usable.
                if (destructive && checkpointToken != null && _checkpoints.TryGetValue(checkpointToken, out CheckpointReceipt checkpoint))
                    _checkpoints[checkpointToken] = checkpoint.MarkUsed();
                return Ok(new { requestId, documentSerial = RhinoCompatibility.DocumentSerial(doc), status = "queued", protocolBound = true, confirmed = false, clientMayQueryStatus = true });
            }).ConfigureAwait(false);
            if (prepared.Value<bool?>("ok") != true) return prepared;
            // The serial from the prepared response is handed to RunScript together with the
            // script.
            uint serial = prepared["data"].Value<uint>("documentSerial");
            try
            {
                // BeginInvoke only queues the run. Failures inside it are recorded on the tracker
                // and logged, not returned to this caller.
                _ui.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // When OnDispatch returns false the script is not run.
                        if (!_operations.OnDispatch(requestId)) return;
                        if (!RhinoCompatibility.RunScript(serial, script))
                            _operations.OnRejected(requestId, "Rhino rejected RunScript.");
                    }
                    catch (Exception ex)
                    {
                        _operations.OnRejected(requestId, ex.Message);
                        BridgeLog.Error("command_run_failed", ex);
                    }
                }));
            }
            catch (Exception ex)
            {
                // If queuing itself throws, the operation is marked rejected and the caller gets
                // Fail instead of the queued receipt.
                _operations.OnRejected(requestId, ex.Message);
                return Fail(ex.Message);
            }
            return prepared;
        }

        private async Task<JObject> PromptInputAsync(JObject request, CancellationToken cancellationToken)
        {
            string text = RequiredString(request, "text");
            // Accepts one token of at most 512 characters. Whitespace, control characters and ! ;
            // " ' ` are refused, so "12.5" passes and "12 5" fails.
            if (text.Length > 512 || text.Any(c => char.IsWhiteSpace(c) || char.IsControl(c) || "!;\"'`".IndexOf(c) >= 0))
                return Fail("Prompt input must be one literal value or option, without command separators.");
            // With the default true, Enter follows the text.
            bool appendReturn = request.Value<bool?>("appendReturn") ?? true;
            int timeoutMs = Clamp(request.Value<int?>("timeoutMs") ?? 5000, 250, 30000);
            // This snapshot is the baseline that WaitForCommandAsync compares against to notice
            // progress.
            var before = await OnUiThread(() => new
            {
                active = IsActive(),
                prompt = RhinoApp.CommandPrompt ?? String.Empty,
                history = RhinoApp.CommandHistoryWindowText ?? String.Empty
            }).ConfigureAwait(false);
            if (!before.active) return Fail("No Rhino command is waiting for prompt input.");
            // The guard check and the keystrokes share one UI-thread callback, so the prompt
            // cannot change between validation and sending.
            string error = await OnUiThread(() =>
            {
                string stateError = ValidateExpectedState(request);
                if (stateError != null) return stateError;
                RhinoApp.SendKeystrokes(text, appendReturn);
                return null;
            }).ConfigureAwait(false);
            if (error != null) return Fail(error);
            var wait = await WaitForCommandAsync(before.history, before.prompt, timeoutMs, cancellationToken).ConfigureAwait(false);
            return Ok(new { sent = true, completed = wait.Completed, commandActive = wait.CommandActive, timedOut = wait.TimedOut, historyTail = wait.HistoryTail });
        }

        /// <summary>
        /// Accept sends a bare Enter and cancel sends "!" followed by Enter. The reported
        /// completion comes from a fresh snapshot taken after the wait, not from the wait result.
        /// </summary>
        private async Task<JObject> CommandControlAsync(JObject request, CancellationToken cancellationToken)
        {
            string action = RequiredString(request, "action").Trim().ToLowerInvariant();
            if (action != "accept" && action != "cancel") return Fail("action must be accept or cancel.");
            int timeoutMs = Clamp(request.Value<int?>("timeoutMs") ?? 5000, 250, 30000);
            var before = await OnUiThread(() => new { active = IsActive(), prompt = RhinoApp.CommandPrompt ?? String.Empty, history = RhinoApp.CommandHistoryWindowText ?? String.Empty }).ConfigureAwait(false);
            if (!before.active) return Fail("No Rhino command is active.");
            string error = await OnUiThread(() =>
            {
                string stateError = ValidateExpectedState(request);
                if (stateError != null) return stateError;
                if (action == "accept") RhinoApp.SendKeystrokes(null, true);
                else RhinoApp.SendKeystrokes("!", true);
                return null;
            }).ConfigureAwait(false);
            if (error != null) return Fail(error);
            var wait = await WaitForCommandAsync(before.history, before.prompt, timeoutMs, cancellationToken).ConfigureAwait(false);
            var final = await OnUiThread(() => new { active = IsActive(), prompt = RhinoApp.CommandPrompt ?? String.Empty, history = RhinoApp.CommandHistoryWindowText ?? String.Empty }).ConfigureAwait(false);
            return Ok(new
            {
                action,
                sent = true,
                completed = !final.active,
                commandActive = final.active,
                timedOut = wait.TimedOut,
                promptBefore = before.prompt,
                promptAfter = final.prompt,
                historyTail = Tail(final.history)
            });
        }

        private static JObject CaptureViewportCore(JObject request)
        {
            var doc = RhinoDoc.ActiveDoc;
            var view = doc?.Views.ActiveView;
            if (doc == null || view == null) return Fail("No active Rhino viewport.");
            // Width is clamped to 320..4096 and height to 240..4096, e.g. 5000x100 becomes
            // 4096x240.
            int width = Clamp(request.Value<int?>("width") ?? 1600, 320, 4096);
            int height = Clamp(request.Value<int?>("height") ?? 1000, 240, 4096);
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "MatrixGoldBridge", "Captures");
            Directory.CreateDirectory(folder);
            // A local time stamp plus a GUID keeps file names unique in the
            // Pictures\MatrixGoldBridge\Captures folder.
            string path = Path.Combine(folder, $"matrix-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.png");
            using (var bitmap = view.CaptureToBitmap(new System.Drawing.Size(width, height)))
            {
                if (bitmap == null) return Fail("Rhino did not return a viewport bitmap.");
                bitmap.Save(path);
            }
            return Ok(new { path, width, height, viewport = view.ActiveViewport.Name });
        }

        /// <summary>
        /// Polls every 100 ms. An active command whose prompt or history changed returns as still
        /// active. An inactive state counts as a quiet pass once activity was seen or the history
        /// length changed, and two quiet passes mean completed. With no activity and no change
        /// after 750 ms it also reports completed. For example, a command ending at about 300 ms
        /// gives quiet passes near 300 and 400 ms and returns completed at about 400 ms.
        /// </summary>
        private async Task<CommandWaitResult> WaitForCommandAsync(string historyBefore, string promptBefore, int timeoutMs, CancellationToken cancellationToken)
        {
            var stopwatch = Stopwatch.StartNew();
            bool sawActivity = false;
            int quietPasses = 0;
            string lastHistory = historyBefore;
            string lastPrompt = promptBefore;
            bool lastActive = false;
            // timeoutMs is at least 250 from every caller, so the loop always polls at least once.
            while (stopwatch.ElapsedMilliseconds < timeoutMs)
            {
                // Cancellation surfaces as an exception to the caller, either here or from
                // Task.Delay.
                cancellationToken.ThrowIfCancellationRequested();
                await Task.Delay(100, cancellationToken).ConfigureAwait(false);
                var snapshot = await OnUiThread(() => new { active = IsActive(), prompt = RhinoApp.CommandPrompt ?? String.Empty, history = RhinoApp.CommandHistoryWindowText ?? String.Empty }).ConfigureAwait(false);
                lastActive = snapshot.active;
                lastPrompt = snapshot.prompt;
                lastHistory = snapshot.history;
                if (lastActive)
                {
                    sawActivity = true;
                    if (!String.Equals(lastPrompt, promptBefore, StringComparison.Ordinal) || !String.Equals(lastHistory, historyBefore, StringComparison.Ordinal))
                        return new CommandWaitResult(false, true, false, stopwatch.ElapsedMilliseconds, Tail(lastHistory));
                }
                else if (sawActivity || lastHistory.Length != historyBefore.Length)
                {
                    // quietPasses is never reset, so the two inactive passes need not be
                    // consecutive.
                    quietPasses++;
                    if (quietPasses >= 2)
                        return new CommandWaitResult(true, false, false, stopwatch.ElapsedMilliseconds, Tail(lastHistory));
                }
                else if (stopwatch.ElapsedMilliseconds > 750)
                {
                    return new CommandWaitResult(true, false, false, stopwatch.ElapsedMilliseconds, Tail(lastHistory));
                }
            }
            // On timeout, completion is inferred from the last polled active flag and TimedOut is
            // set.
            return new CommandWaitResult(!lastActive, lastActive, true, stopwatch.ElapsedMilliseconds, Tail(lastHistory));
        }

        /// <summary>
        /// Checks in this order: present, known, unused, same document, younger than 30 minutes,
        /// file still on disk. The first failing check is the message returned.
        /// </summary>
        private string ValidateCheckpoint(string token, uint documentSerial)
        {
            if (String.IsNullOrWhiteSpace(token)) return "Destructive commands require a fresh checkpointToken from checkpoint.";
            if (!_checkpoints.TryGetValue(token, out var checkpoint)) return "The checkpoint token is unknown to this bridge session.";
            if (checkpoint.Used) return "The checkpoint token was already used. Create a fresh checkpoint for the next destructive command.";
            if (checkpoint.DocumentSerial != documentSerial) return "The checkpoint belongs to a different Rhino document.";
            if (DateTime.UtcNow - checkpoint.CreatedUtc > TimeSpan.FromMinutes(30)) return "The checkpoint token expired. Create a fresh checkpoint.";
            if (!File.Exists(checkpoint.Path)) return "The checkpoint file no longer exists.";
            return null;
        }

        private void CleanupReceipts()
        {
            // Removing entries while enumerating is permitted by ConcurrentDictionary. Receipts
            // are kept for two hours, well past the 30 minutes in which they can be used.
            foreach (var item in _checkpoints)
                if (DateTime.UtcNow - item.Value.CreatedUtc > TimeSpan.FromHours(2))
                    _checkpoints.TryRemove(item.Key, out _);
        }

        /// <summary>
        /// Lazy, so each enumeration queries the object table again.
        /// </summary>
        private static IEnumerable<RhinoObject> LiveObjects(RhinoDoc doc)
        {
            return doc.Objects.GetObjectList(ObjectType.AnyObject).Where(o => !o.IsDeleted);
        }

        private static object DocumentState(RhinoDoc doc) => new { name = doc.Name, path = doc.Path, serial = RhinoCompatibility.DocumentSerial(doc), modified = doc.Modified, unitSystem = doc.ModelUnitSystem.ToString(), absoluteTolerance = doc.ModelAbsoluteTolerance, angleToleranceRadians = doc.ModelAngleToleranceRadians };

        private static object ObjectJson(RhinoDoc doc, RhinoObject obj)
        {
            var geometry = obj.Geometry;
            var box = geometry.GetBoundingBox(true);
            // An out-of-range layer index gives a null layer, and the layer field is then null.
            Layer layer = obj.Attributes.LayerIndex >= 0 && obj.Attributes.LayerIndex < doc.Layers.Count ? doc.Layers[obj.Attributes.LayerIndex] : null;
            // Curves and meshes report IsClosed and breps report IsSolid. Any other geometry
            // reports null.
            bool? closed = geometry is Curve curve ? curve.IsClosed : geometry is Mesh mesh ? mesh.IsClosed : geometry is Brep brep ? (bool?)brep.IsSolid : null;
            return new
            {
                id = obj.Id,
                name = obj.Name,
                type = obj.ObjectType.ToString(),
                geometryType = geometry.GetType().Name,
                layer = layer?.FullPath ?? layer?.Name,
                selected = obj.IsSelected(false) != 0,
                hidden = obj.IsHidden,
                locked = obj.IsLocked,
                hasHistory = RhinoCompatibility.HasHistory(obj),
                closed,
                bounds = BoxJson(box)
            };
        }

        /// <summary>
        /// Case-insensitive match on either the short name or the full path, so "Gems" and
        /// "Stones::Gems" both match a child layer named Gems. An out-of-range index never matches.
        /// </summary>
        private static bool LayerMatches(RhinoDoc doc, RhinoObject obj, string requested)
        {
            int index = obj.Attributes.LayerIndex;
            if (index < 0 || index >= doc.Layers.Count) return false;
            Layer layer = doc.Layers[index];
            return String.Equals(layer.Name, requested, StringComparison.OrdinalIgnoreCase) || String.Equals(layer.FullPath, requested, StringComparison.OrdinalIgnoreCase);
        }

        private static object BoxJson(BoundingBox box)
        {
            // An invalid or empty box becomes null.
            if (!box.IsValid) return null;
            return new { min = new[] { box.Min.X, box.Min.Y, box.Min.Z }, max = new[] { box.Max.X, box.Max.Y, box.Max.Z }, diagonal = new[] { box.Diagonal.X, box.Diagonal.Y, box.Diagonal.Z } };
        }

        /// <summary>
        /// Keeps the last max characters, the most recent end of the history.
        /// </summary>
        private static string Tail(string text, int max = 6000) => text.Length <= max ? text : text.Substring(text.Length - max);

        private static string SanitizeFilePart(string value)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            // Invalid characters become '_', then whitespace and leading or trailing dots are
            // trimmed, e.g. "my/label." becomes "my_label".
            return new string(value.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim().Trim('.');
        }

        /// <summary>
        /// Whitespace-only counts as missing. It throws instead of returning Fail, so the error
        /// leaves DispatchAsync as an exception.
        /// </summary>
        private static string RequiredString(JObject request, string name)
        {
            string value = request.Value<string>(name);
            if (String.IsNullOrWhiteSpace(value)) throw new ArgumentException("Missing required string: " + name);
            return value;
        }

        private static string OptionalString(JObject request, string name)
        {
            // Blank values are returned as null so callers can apply ?? defaults.
            string value = request.Value<string>(name);
            return String.IsNullOrWhiteSpace(value) ? null : value;
        }

        /// <summary>
        /// The success envelope. data is serialized with JToken.FromObject and left out when null.
        /// </summary>
        private static JObject Ok(object data = null)
        {
            var result = new JObject { ["ok"] = true };
            if (data != null) result["data"] = JToken.FromObject(data);
            return result;
        }

        private static JObject Fail(string error) => new JObject { ["ok"] = false, ["error"] = error };

        /// <summary>
        /// Queues action on the control's thread and awaits its result.
        /// RunContinuationsAsynchronously stops the awaiting code from resuming inline on the UI
        /// thread when the result is set there. Shutdown cancels the wait through the registration,
        /// and a delegate that runs after shutdown skips the action. An exception thrown by action
        /// is rethrown to the awaiter.
        /// </summary>
        private async Task<T> OnUiThread<T>(Func<T> action)
        {
            var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            using (_shutdown.Token.Register(() => completion.TrySetCanceled()))
            {
                _ui.BeginInvoke(new Action(() =>
                {
                    try { if (!_shutdown.IsCancellationRequested) completion.TrySetResult(action()); }
                    catch (Exception ex) { completion.TrySetException(ex); }
                }));
                return await completion.Task.ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Clamp(50, 256, 100000) gives 256, and Clamp(500000, 256, 100000) gives 100000.
        /// </summary>
        private static int Clamp(int value, int minimum, int maximum) => Math.Min(maximum, Math.Max(minimum, value));
    }
}
