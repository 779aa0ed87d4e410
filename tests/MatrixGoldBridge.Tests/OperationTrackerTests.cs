/*
 * Checks the operation receipt rules of OperationTracker directly, with no host events. The
 * tracker reads a shared OperationLiveState through a getter lambda, so a test can change the
 * serial, prompt or command flag between calls. Calls follow the order Prepare, OnDispatch,
 * ObserveBegin, ObserveEnd, and Snapshot then reads the status. The last test shows that Snapshot
 * works the status out from the live state each time it is read.
 */
using System;
using Rhino.Commands;
using Xunit;

namespace MatrixGoldBridge.Tests
{
    /// <summary>The operation receipt rules, with the live state given and no host events.</summary>
    public sealed class OperationTrackerTests
    {
        /// <summary>
        /// Only identity matters here: CircleId pairs with the "Circle" events of the prepared
        /// "_Circle", and LineId stands for some other command.
        /// </summary>
        private static readonly Guid CircleId = Guid.NewGuid(), LineId = Guid.NewGuid();
        /// <summary>
        /// xUnit builds a new instance per test, so prompt and flag changes made in one test never
        /// reach another. Serial 1 matches the serial given to Prepare, and "Command" counts as an
        /// idle prompt.
        /// </summary>
        private readonly OperationLiveState _live = new OperationLiveState { DocumentSerial = 1, Prompt = "Command" };

        private OperationTracker Dispatched()
        {
            var tracker = new OperationTracker(() => _live);
            // Prepare returns null when it accepts and a refusal message when it does not.
            Assert.Null(tracker.Prepare("a", "_Circle", 1));
            Assert.True(tracker.OnDispatch("a"));
            return tracker;
        }

        [Fact]
        public void PrepareRefusesWhatCouldRunTwiceOrElsewhere()
        {
            var tracker = new OperationTracker(() => _live);
            // Serial 2 against live serial 1 is refused before the prompt is even looked at.
            Assert.StartsWith("The active document changed", tracker.Prepare("a", "_Circle", 2));
            _live.Prompt = "Radius <1>";
            Assert.StartsWith("A native command or non-idle", tracker.Prepare("a", "_Circle", 1));
            _live.Prompt = "Command";
            Assert.Null(tracker.Prepare("a", "_Circle", 1));
            // While 'a' is queued, no other operation is accepted. Once 'a' has completed (35–36),
            // the id 'a' cannot be used again but a new id is accepted.
            Assert.StartsWith("Operation 'a' is queued", tracker.Prepare("b", "_Circle", 1));
            Assert.True(tracker.OnDispatch("a"));
            tracker.ObserveBegin(CircleId, "Circle", 1);
            tracker.ObserveEnd(CircleId, "Circle", 1, Result.Success);
            Assert.StartsWith("This requestId already exists", tracker.Prepare("a", "_Circle", 1));
            Assert.Null(tracker.Prepare("b", "_Circle", 1));
        }

        [Fact]
        public void DispatchIsRefusedWhenTheStateMovedAfterPrepare()
        {
            var moved = new OperationTracker(() => _live);
            moved.Prepare("a", "_Circle", 1);
            moved.ObserveBegin(CircleId, "Circle", 1);
            // A Begin seen between Prepare and OnDispatch means a command may already be running,
            // so dispatch is refused and the status is uncertain rather than failed.
            Assert.False(moved.OnDispatch("a"));
            Assert.Equal("uncertain", moved.Snapshot("a").Status);

            var prompted = new OperationTracker(() => _live);
            prompted.Prepare("a", "_Circle", 1);
            _live.Prompt = "Start of line";
            Assert.False(prompted.OnDispatch("a"));
            Assert.Equal("failed", prompted.Snapshot("a").Status);
        }

        [Fact]
        public void NativeEventsDecideTheOutcome()
        {
            var other = Dispatched();
            other.ObserveBegin(LineId, "Line", 1);
            other.ObserveEnd(LineId, "Line", 1, Result.Success);
            // Another command ending while 'a' is dispatched leaves 'a' uncertain, and that
            // uncertain state blocks further Prepare calls.
            Assert.Equal("uncertain", other.Snapshot("a").Status);
            Assert.StartsWith("Operation 'a' is uncertain", other.Prepare("b", "_Circle", 1));

            var cancelled = Dispatched();
            cancelled.ObserveBegin(CircleId, "Circle", 1);
            cancelled.ObserveEnd(CircleId, "Circle", 1, Result.Cancel);
            Assert.Equal("failed", cancelled.Snapshot("a").Status);

            var succeeded = Dispatched();
            succeeded.ObserveBegin(CircleId, "Circle", 1);
            _live.CommandActive = true;
            _live.Prompt = "Radius <1>";
            // A Success end is read against the live state: non-idle prompt gives awaiting_input,
            // idle prompt with the command still active gives executing, and inactive gives
            // completed.
            succeeded.ObserveEnd(CircleId, "Circle", 1, Result.Success);
            Assert.Equal("awaiting_input", succeeded.Snapshot("a").Status);
            _live.Prompt = "Command";
            Assert.Equal("executing", succeeded.Snapshot("a").Status);
            _live.CommandActive = false;
            Assert.Equal("completed", succeeded.Snapshot("a").Status);
        }

        [Fact]
        public void CommandNamesAndIdlePromptsAreRecognised()
        {
            // The leading "_", "!" and "-" are dropped, the text is lowercased and only the first
            // word is kept. The idle check ignores case, spaces and a trailing colon.
            Assert.Equal("line", OperationTracker.NormalizeCommand(" _!-Line 0,0 "));
            Assert.True(OperationTracker.IsIdlePrompt(" command: "));
            Assert.False(OperationTracker.IsIdlePrompt("Radius <1>"));
        }
    }
}
