/*
 * Follows one write request at a time from preparation, through Rhino's native command lifecycle,
 * to an outcome, and reports it as a JSON-serializable snapshot. A caller runs Prepare, which
 * checks live document, command and prompt state, and then OnDispatch, which rechecks that state
 * and the command epoch just before the command runs. Rhino's BeginCommand and EndCommand events
 * reach ObserveBegin and ObserveEnd, which push and pop command frames, advance the epoch and mark
 * the tracked request started, ended or uncertain. Snapshot and HasPending refresh the current
 * request against live state to settle queued, executing, awaiting_input, completed or failed. One
 * lock guards all tracker state, and live Rhino state is read before the lock is taken.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Rhino;
using Rhino.Commands;

namespace MatrixGoldBridge
{
    /// <summary>
    /// Values read from Rhino at one moment: the active document serial (0 with no document),
    /// whether a command is running, and the command-line prompt text.
    /// </summary>
    internal sealed class OperationLiveState
    {
        internal uint DocumentSerial { get; set; }
        internal bool CommandActive { get; set; }
        internal string Prompt { get; set; } = string.Empty;
    }

    /// <summary>
    /// A copy of a tracked operation plus the live state at snapshot time. Correlation and
    /// CorrelationLimit are fixed explanatory strings serialized with every snapshot.
    /// </summary>
    internal sealed class OperationSnapshot
    {
        [JsonProperty("requestId")] public string RequestId { get; set; } = string.Empty;
        [JsonProperty("expectedCommand")] public string ExpectedCommand { get; set; } = string.Empty;
        [JsonProperty("documentSerial")] public uint DocumentSerial { get; set; }
        /// <summary>
        /// Starts as queued; the tracker also sets executing, awaiting_input, completed, failed and
        /// uncertain.
        /// </summary>
        [JsonProperty("status")] public string Status { get; set; } = "queued";
        [JsonProperty("dispatched")] public bool Dispatched { get; set; }
        [JsonProperty("started")] public bool Started { get; set; }
        [JsonProperty("nativeEnded")] public bool NativeEnded { get; set; }
        [JsonProperty("nativeResult")] public string NativeResult { get; set; }
        [JsonProperty("command")] public string Command { get; set; }
        /// <summary>
        /// Identifies the command type, so two runs of the same command share this value.
        /// </summary>
        [JsonProperty("commandId")] public Guid? CommandId { get; set; }
        /// <summary>
        /// Epoch of the matched Begin; null until the expected command has started.
        /// </summary>
        [JsonProperty("commandEpoch")] public long? CommandEpoch { get; set; }
        /// <summary>
        /// The tracker's epoch when the snapshot was taken; if it is larger than commandEpoch,
        /// later commands have begun since.
        /// </summary>
        [JsonProperty("currentEpoch")] public long CurrentEpoch { get; set; }
        [JsonProperty("prompt")] public string Prompt { get; set; } = string.Empty;
        [JsonProperty("commandActive")] public bool CommandActive { get; set; }
        [JsonProperty("liveDocumentSerial")] public uint LiveDocumentSerial { get; set; }
        [JsonProperty("error")] public string Error { get; set; }
        [JsonProperty("preparedUtc")] public DateTime PreparedUtc { get; set; }
        [JsonProperty("dispatchedUtc")] public DateTime? DispatchedUtc { get; set; }
        [JsonProperty("startedUtc")] public DateTime? StartedUtc { get; set; }
        [JsonProperty("endedUtc")] public DateTime? EndedUtc { get; set; }
        [JsonProperty("events")] public string[] Events { get; set; } = Array.Empty<string>();
        [JsonProperty("correlation")]
        public string Correlation { get { return "expected-name + document + ordered-begin/end-epoch"; } }
        [JsonProperty("correlationLimit")]
        public string CorrelationLimit
        { get { return "The command GUID identifies a command type, not an invocation. A same-name external command between dispatch and Begin cannot be distinguished; native success does not verify geometry."; } }
    }

    // A write command is admitted only when there is no outstanding operation,
    // no native command/prompt, and their live state still matches.
    internal sealed class OperationTracker : IDisposable
    {
        /// <summary>
        /// One entry for each observed BeginCommand not yet matched by an EndCommand; nested
        /// commands stack on top of the outer one.
        /// </summary>
        private sealed class CommandFrame
        {
            internal CommandFrame(Guid id, string name, uint documentSerial, long epoch)
            {
                Id = id; Name = name; DocumentSerial = documentSerial; Epoch = epoch;
            }
            internal Guid Id { get; }
            internal string Name { get; }
            internal uint DocumentSerial { get; }
            /// <summary>
            /// Unique per Begin because ObserveBegin pre-increments _epoch for each one.
            /// </summary>
            internal long Epoch { get; }
        }

        /// <summary>
        /// Mutable record for one requestId; every read and write of it happens under _gate.
        /// </summary>
        private sealed class TrackedOperation
        {
            internal TrackedOperation(string id, string expected, string normalized, uint docSerial, long epoch)
            {
                RequestId = id; ExpectedCommand = expected; NormalizedExpected = normalized;
                DocumentSerial = docSerial; PreparedEpoch = epoch;
            }
            internal string RequestId { get; }
            internal string ExpectedCommand { get; }
            /// <summary>
            /// The lower-cased form from NormalizeCommand, compared against each Begin's normalized
            /// name.
            /// </summary>
            internal string NormalizedExpected { get; }
            internal uint DocumentSerial { get; }
            /// <summary>
            /// The value of _epoch at Prepare; OnDispatch refuses the operation if any command has
            /// begun since.
            /// </summary>
            internal long PreparedEpoch { get; }
            internal string Status { get; set; } = "queued";
            internal DateTime PreparedUtc { get; } = DateTime.UtcNow;
            internal bool Dispatched { get; set; }
            internal bool Started { get; set; }
            internal bool NativeEnded { get; set; }
            /// <summary>
            /// Rhino's Result from the matching EndCommand; completion requires Result.Success.
            /// </summary>
            internal Result? NativeResult { get; set; }
            internal Guid? CommandId { get; set; }
            internal string CommandName { get; set; }
            /// <summary>
            /// Epoch of the frame that started this operation; ObserveEnd uses it to tell this
            /// command's End apart from nested ones.
            /// </summary>
            internal long? BeginEpoch { get; set; }
            internal string Error { get; set; }
            internal DateTime? DispatchedUtc { get; set; }
            internal DateTime? StartedUtc { get; set; }
            internal DateTime? EndedUtc { get; set; }
            internal List<string> Events { get; } = new List<string>();
        }

        private readonly object _gate = new object();
        /// <summary>
        /// Invoked outside _gate because it calls into Rhino; the parameterless constructor uses
        /// ReadRhinoState.
        /// </summary>
        private readonly Func<OperationLiveState> _readLiveState;
        /// <summary>
        /// Remembered so Dispose unhooks only the handlers that were actually hooked.
        /// </summary>
        private readonly bool _subscribed;
        /// <summary>
        /// Ordinal keys: request ids that differ only in case are separate operations.
        /// </summary>
        private readonly Dictionary<string, TrackedOperation> _operations =
            new Dictionary<string, TrackedOperation>(StringComparer.Ordinal);
        /// <summary>
        /// Open command frames; ObserveEnd removes a matching frame from any position, not only
        /// from the top.
        /// </summary>
        private readonly List<CommandFrame> _frames = new List<CommandFrame>();
        /// <summary>
        /// Only this operation is refreshed, matched to command events or allowed to dispatch. It
        /// changes only when Prepare succeeds.
        /// </summary>
        private string _currentRequestId;
        /// <summary>
        /// Incremented once per BeginCommand, whether or not an operation is being tracked.
        /// </summary>
        private long _epoch;
        private bool _disposed;

        internal OperationTracker() : this(ReadRhinoState, true) { }

        /// <summary>
        /// With subscribeEvents false no Rhino events are hooked, and the tracker only advances
        /// when ObserveBegin and ObserveEnd are called directly.
        /// </summary>
        internal OperationTracker(Func<OperationLiveState> readLiveState, bool subscribeEvents = false)
        {
            _readLiveState = readLiveState ?? throw new ArgumentNullException("readLiveState");
            _subscribed = subscribeEvents;
            if (_subscribed)
            {
                Rhino.Commands.Command.BeginCommand += HandleBegin;
                Rhino.Commands.Command.EndCommand += HandleEnd;
            }
        }

        internal long CommandEpoch { get { lock (_gate) return _epoch; } }
        /// <summary>
        /// Goes through CurrentSnapshot, so it refreshes the current operation first. An uncertain
        /// operation counts as pending because only completed and failed are terminal.
        /// </summary>
        internal bool HasPending
        {
            get
            {
                var current = CurrentSnapshot();
                return current != null && !IsTerminal(current.Status);
            }
        }
        /// <summary>
        /// Prefers the innermost open frame. With no frames it falls back to the current
        /// operation's command name if that operation has started and is not terminal, and
        /// otherwise returns null.
        /// </summary>
        internal string CurrentCommand
        {
            get
            {
                lock (_gate)
                {
                    if (_frames.Count > 0) return _frames[_frames.Count - 1].Name;
                    var operation = CurrentRecord();
                    return operation != null && operation.Started && !IsTerminal(operation.Status)
                        ? operation.CommandName : null;
                }
            }
        }
        /// <summary>
        /// The same lookup as CurrentCommand, returning the command GUID instead of the name.
        /// </summary>
        internal Guid? CurrentCommandId
        {
            get
            {
                lock (_gate)
                {
                    if (_frames.Count > 0) return _frames[_frames.Count - 1].Id;
                    var operation = CurrentRecord();
                    return operation != null && operation.Started && !IsTerminal(operation.Status)
                        ? operation.CommandId : null;
                }
            }
        }

        /// <summary>
        /// Returns null on success and an error message otherwise; on success the new record
        /// becomes current. Checks run in order: the id's shape, the command name and serial, a
        /// duplicate id, the previous operation, then the live document and idle state. The
        /// previous operation is refreshed first so a finished one can become completed. For
        /// example, an uncertain current operation blocks every later Prepare with its id and
        /// status.
        /// </summary>
        internal string Prepare(string requestId, string expectedCommand, uint docSerial)
        {
            if (string.IsNullOrWhiteSpace(requestId) || requestId.Length > 256)
                return "A nonempty requestId of at most 256 characters is required.";
            var normalized = NormalizeCommand(expectedCommand);
            if (normalized.Length == 0 || docSerial == 0)
                return "An expected command name and document serial are required.";

            // Read before taking the lock; its values are compared against docSerial under the
            // lock.
            var live = _readLiveState();
            lock (_gate)
            {
                if (_disposed) return "The operation tracker is disposed.";
                // Duplicates are refused even when the earlier record is terminal, for as long as
                // it has not been pruned.
                if (_operations.ContainsKey(requestId))
                    return "This requestId already exists. Inspect its recorded outcome; do not resend it.";

                var current = CurrentRecord();
                if (current != null) Refresh(current, live);
                if (current != null && !IsTerminal(current.Status))
                    return "Operation '" + current.RequestId + "' is " + current.Status +
                        "; inspect/reconcile it before another command.";
                if (live.DocumentSerial != docSerial)
                    return "The active document changed before the operation could be prepared.";
                if (live.CommandActive || !IsIdlePrompt(live.Prompt))
                    return "A native command or non-idle Matrix prompt is already active.";

                // Captures the current _epoch, so any BeginCommand before OnDispatch will make the
                // two epochs differ.
                var operation = new TrackedOperation(
                    requestId, expectedCommand, normalized, docSerial, _epoch);
                operation.Events.Add("prepared");
                _operations.Add(requestId, operation);
                _currentRequestId = requestId;
                // Runs after the new record is added, so the 128-record count includes it.
                PruneCompleted();
                return null;
            }
        }

        // Returning true permits exactly one thread-ordered dispatch job.
        internal bool OnDispatch(string requestId)
        {
            // Returns false without change when the record is unknown, not current, already
            // dispatched or not queued. If the live document, command state, prompt or epoch moved
            // since Prepare, it marks the operation failed, which is terminal, so a new Prepare
            // can follow.
            var live = _readLiveState();
            lock (_gate)
            {
                TrackedOperation operation;
                if (_disposed || !_operations.TryGetValue(requestId, out operation) ||
                    _currentRequestId != requestId || operation.Dispatched ||
                    operation.Status != "queued") return false;
                if (live.DocumentSerial != operation.DocumentSerial ||
                    live.CommandActive || !IsIdlePrompt(live.Prompt) ||
                    _epoch != operation.PreparedEpoch)
                {
                    operation.Status = "failed";
                    operation.Error = "The document, command epoch, or prompt changed before dispatch; the command was not run.";
                    operation.Events.Add("dispatch-refused");
                    return false;
                }
                // Set before the command runs so the next Begin counts as this operation's start
                // rather than making it uncertain.
                operation.Dispatched = true;
                operation.DispatchedUtc = DateTime.UtcNow;
                operation.Events.Add("dispatch-entered");
                return true;
            }
        }

        /// <summary>
        /// Records a dispatcher-reported rejection. The event is kept even for terminal operations,
        /// but status changes only for non-terminal ones: failed if no Begin was matched, uncertain
        /// if one was.
        /// </summary>
        internal void OnRejected(string requestId, string error)
        {
            lock (_gate)
            {
                TrackedOperation operation;
                if (!_operations.TryGetValue(requestId, out operation)) return;
                operation.Events.Add("dispatch-rejected: " + error);
                if (IsTerminal(operation.Status)) return;
                if (operation.Started) Uncertain(operation, "The dispatcher reported rejection after command events were observed: " + error);
                else {
                    operation.Status = "failed";
                    operation.Error = error;
                }
            }
        }

        /// <summary>
        /// Returns null for unknown or pruned ids. Only the current operation is refreshed, so
        /// older records come back exactly as last stored.
        /// </summary>
        internal OperationSnapshot Snapshot(string requestId)
        {
            var live = _readLiveState();
            lock (_gate)
            {
                TrackedOperation operation;
                if (!_operations.TryGetValue(requestId, out operation)) return null;
                if (_currentRequestId == requestId) Refresh(operation, live);
                return MakeSnapshot(operation, live);
            }
        }

        /// <summary>
        /// Returns null when no operation has been prepared yet.
        /// </summary>
        internal OperationSnapshot CurrentSnapshot()
        {
            string requestId;
            lock (_gate) requestId = _currentRequestId;
            return requestId == null ? null : Snapshot(requestId);
        }

        internal static string NormalizeCommand(string value)
        {
            string name = (value ?? string.Empty).Trim();
            int index = 0;
            while (index < name.Length && (name[index] == '_' || name[index] == '!' ||
                name[index] == '-' || char.IsWhiteSpace(name[index]))) index++;
            int end = index;
            while (end < name.Length && !char.IsWhiteSpace(name[end])) end++;
            return name.Substring(index, end - index).ToLowerInvariant();
        }

        /// <summary>
        /// True only for a prompt reading "Command", with surrounding spaces and trailing colons
        /// allowed and case ignored. For example "Command:" and " command : " pass, while an empty
        /// prompt does not.
        /// </summary>
        internal static bool IsIdlePrompt(string prompt)
        {
            return string.Equals((prompt ?? string.Empty).Trim().TrimEnd(':').Trim(),
                "Command", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Both handlers pass Rhino's English command name, so matching against the expected
        /// command does not depend on the interface language.
        /// </summary>
        private void HandleBegin(object sender, Rhino.Commands.CommandEventArgs args)
        {
            ObserveBegin(args.CommandId, args.CommandEnglishName, RhinoCompatibility.CommandDocumentSerial(args));
        }

        private void HandleEnd(object sender, Rhino.Commands.CommandEventArgs args)
        {
            ObserveEnd(args.CommandId, args.CommandEnglishName, RhinoCompatibility.CommandDocumentSerial(args), args.CommandResult);
        }

        /// <summary>
        /// Every Begin advances the epoch and pushes a frame, even when nothing is tracked, so
        /// OnDispatch can see commands that ran in between. For a current operation that is not
        /// terminal or uncertain, four cases apply. A Begin before dispatch makes it uncertain. The
        /// first Begin after dispatch must match the expected name and document, or it becomes
        /// uncertain. A Begin after the tracked command ended makes it uncertain. Anything else is
        /// a nested command: it is logged, and is uncertain only in another document.
        /// </summary>
        internal void ObserveBegin(Guid commandId, string commandName, uint documentSerial)
        {
            lock (_gate)
            {
                if (_disposed) return;
                var frame = new CommandFrame(commandId, commandName, documentSerial, ++_epoch);
                _frames.Add(frame);
                var operation = CurrentRecord();
                if (operation == null || IsTerminal(operation.Status)) return;
                if (operation.Status == "uncertain") return;
                if (!operation.Dispatched)
                {
                    Uncertain(operation, "Another command began while this request was queued, before dispatch.");
                    return;
                }
                if (!operation.Started)
                {
                    if (documentSerial != operation.DocumentSerial ||
                        NormalizeCommand(commandName) != operation.NormalizedExpected)
                    {
                        Uncertain(operation, string.Format(
                            "Expected '{0}' in document {1}, observed '{2}' in document {3}.",
                            operation.ExpectedCommand, operation.DocumentSerial,
                            commandName, documentSerial));
                        return;
                    }
                    // Stores the frame's epoch so ObserveEnd can recognise this command's own End
                    // among nested Ends.
                    operation.Started = true;
                    operation.CommandId = commandId;
                    operation.CommandName = commandName;
                    operation.BeginEpoch = frame.Epoch;
                    operation.StartedUtc = DateTime.UtcNow;
                    operation.Status = "executing";
                    operation.Events.Add(string.Format("begin:{0}:{1}", frame.Epoch, commandName));
                    return;
                }
                if (operation.NativeEnded)
                {
                    Uncertain(operation, "A new command began after the tracked native command ended, before its dynamic prompt was resolved.");
                    return;
                }
                operation.Events.Add(string.Format("nested-begin:{0}:{1}:{2}", frame.Epoch, commandName, documentSerial));
                if (documentSerial != operation.DocumentSerial)
                    Uncertain(operation, "A nested command began in another document.");
            }
        }

        /// <summary>
        /// Removes the newest frame with the same command GUID and document, and ignores Ends that
        /// match no frame. The tracked End records its result and time even when the operation is
        /// uncertain. A non-success result fails the operation, while success leaves the status for
        /// Refresh to turn into completed once Rhino is idle.
        /// </summary>
        internal void ObserveEnd(Guid commandId, string commandName, uint documentSerial, Result result)
        {
            lock (_gate)
            {
                if (_disposed) return;
                int index = _frames.FindLastIndex(frame =>
                    frame.Id == commandId && frame.DocumentSerial == documentSerial);
                if (index < 0) return;
                var ended = _frames[index];
                _frames.RemoveAt(index);
                var operation = CurrentRecord();
                if (operation == null || !operation.Started || IsTerminal(operation.Status)) return;
                // Example: the tracked Begin got epoch 5 and a nested command got 6. The End of
                // frame 6 is only logged here, while the End of frame 5 continues below.
                if (ended.Epoch != operation.BeginEpoch)
                {
                    operation.Events.Add(string.Format("nested-end:{0}:{1}:{2}",
                        ended.Epoch, commandName, result));
                    return;
                }
                operation.NativeEnded = true;
                operation.NativeResult = result;
                operation.EndedUtc = DateTime.UtcNow;
                operation.Events.Add(string.Format("end:{0}:{1}:{2}", ended.Epoch, commandName, result));
                if (operation.Status == "uncertain") return;
                if (result != Result.Success)
                {
                    operation.Status = "failed";
                    operation.Error = "The native command ended with result " + result + ".";
                }
            }
        }

        /// <summary>
        /// Leaves terminal and uncertain operations untouched. If the document changed, the
        /// operation fails when Rhino is idle and becomes uncertain otherwise. In the same
        /// document, an unstarted operation stays queued. Native success with no active command and
        /// an idle prompt completes it. Any other started operation is executing while the prompt
        /// is idle, or awaiting_input while another prompt shows.
        /// </summary>
        private void Refresh(TrackedOperation operation, OperationLiveState live)
        {
            if (IsTerminal(operation.Status) || operation.Status == "uncertain") return;
            if (live.DocumentSerial != operation.DocumentSerial)
            {
                // Fail an idle tracked operation explicitly. Keep an
                // outstanding native command or non-idle prompt uncertain
                // until the user resolves it.
                if (!live.CommandActive && IsIdlePrompt(live.Prompt))
                {
                    operation.Status = "failed";
                    operation.Error = "The active document was replaced before the operation finished; its outcome stayed with the old document.";
                    operation.Events.Add("document-replaced-idle");
                    return;
                }
                Uncertain(operation, "The active document changed before the operation reached a verified terminal state.");
                return;
            }
            if (!operation.Started) { operation.Status = "queued"; return; }
            if (operation.NativeEnded && operation.NativeResult == Result.Success &&
                !live.CommandActive && IsIdlePrompt(live.Prompt))
            {
                operation.Status = "completed";
                operation.Events.Add("completed-native-success-and-idle");
                return;
            }
            operation.Status = IsIdlePrompt(live.Prompt) ? "executing" : "awaiting_input";
        }

        /// <summary>
        /// Called with _gate held. Events is copied to an array so entries added later do not
        /// appear in an already returned snapshot.
        /// </summary>
        private OperationSnapshot MakeSnapshot(TrackedOperation operation, OperationLiveState live)
        {
            return new OperationSnapshot
            {
                RequestId = operation.RequestId,
                ExpectedCommand = operation.ExpectedCommand,
                DocumentSerial = operation.DocumentSerial,
                Status = operation.Status,
                Dispatched = operation.Dispatched,
                Started = operation.Started,
                NativeEnded = operation.NativeEnded,
                NativeResult = operation.NativeResult.HasValue
                    ? operation.NativeResult.Value.ToString() : null,
                Command = operation.CommandName,
                CommandId = operation.CommandId,
                CommandEpoch = operation.BeginEpoch,
                CurrentEpoch = _epoch,
                Prompt = live.Prompt,
                CommandActive = live.CommandActive,
                LiveDocumentSerial = live.DocumentSerial,
                Error = operation.Error,
                PreparedUtc = operation.PreparedUtc,
                DispatchedUtc = operation.DispatchedUtc,
                StartedUtc = operation.StartedUtc,
                EndedUtc = operation.EndedUtc,
                Events = operation.Events.ToArray()
            };
        }

        /// <summary>
        /// Returns null when nothing has been prepared yet.
        /// </summary>
        private TrackedOperation CurrentRecord()
        {
            TrackedOperation operation;
            return _currentRequestId != null && _operations.TryGetValue(_currentRequestId, out operation)
                ? operation : null;
        }

        /// <summary>
        /// Uncertain is not terminal, so it keeps HasPending true and makes Prepare refuse new
        /// work.
        /// </summary>
        private static bool IsTerminal(string status)
        {
            return status == "completed" || status == "failed";
        }

        private static void Uncertain(TrackedOperation operation, string error)
        {
            operation.Status = "uncertain";
            operation.Error = error;
            operation.Events.Add("uncertain: " + error);
        }

        /// <summary>
        /// Removes the oldest terminal records other than the current one, as many as the count
        /// exceeds 128. Example: with 130 records and 5 eligible, the 2 oldest go and 128 remain;
        /// with only 1 eligible, 129 remain.
        /// </summary>
        private void PruneCompleted()
        {
            var old = _operations.Values
                .Where(item => item.RequestId != _currentRequestId && IsTerminal(item.Status))
                .OrderBy(item => item.PreparedUtc)
                .Take(Math.Max(0, _operations.Count - 128))
                .ToArray();
            foreach (var operation in old) _operations.Remove(operation.RequestId);
        }

        /// <summary>
        /// A null prompt becomes empty, which IsIdlePrompt treats as not idle.
        /// </summary>
        private static OperationLiveState ReadRhinoState()
        {
            return new OperationLiveState
            {
                DocumentSerial = RhinoCompatibility.DocumentSerial(RhinoDoc.ActiveDoc),
                CommandActive = Rhino.Commands.Command.InCommand(),
                Prompt = RhinoApp.CommandPrompt ?? string.Empty
            };
        }

        /// <summary>
        /// Sets _disposed under the lock so later Prepare, OnDispatch and Observe calls return
        /// early, and a second Dispose returns at once.
        /// </summary>
        public void Dispose()
        {
            lock (_gate) { if (_disposed) return; _disposed = true; }
            if (_subscribed)
            {
                Rhino.Commands.Command.BeginCommand -= HandleBegin;
                Rhino.Commands.Command.EndCommand -= HandleEnd;
            }
        }
    }
}
