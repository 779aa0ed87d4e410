/*
 * Exercises the plug-in's request guards through the pipe that HostFixture opens. Each test starts
 * from a fresh document, tries requests that must be refused, checks through scene_summary that
 * the scene did not change, and ends with one request that must pass, so each refusal comes from
 * the guard and not from a broken setup.
 */
using System;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MatrixGoldBridge.Tests
{
    /// <summary>The dispatcher's request guards, through the pipe.</summary>
    [Collection("Host")]
    public sealed class GuardTests
    {
        private readonly HostFixture _host;

        public GuardTests(HostFixture host) { _host = host; }

        /// <summary>
        /// Reads data.counts.objects from the scene_summary reply.
        /// </summary>
        private int ObjectCount() => (int)_host.Data(new { op = "scene_summary" })["counts"]["objects"];

        [Fact]
        public void AStaleExpectedStateIsRefusedAndChangesNothing()
        {
            _host.NewDocument();
            _host.Execute("_Circle 0,0,0 1", "Circle");
            // Taken after the circle is finished, so it matches the current document, command
            // epoch and the idle prompt.
            var state = _host.State();
            // Each variant copies the good state and changes one field, so a refusal points to
            // that field alone.
            JObject With(string name, JToken value)
            {
                var changed = (JObject)state.DeepClone();
                changed[name] = value;
                return changed;
            }
            // In order: no guard at all, the next document serial, the next epoch, and a
            // mid-command prompt while the real one is idle. Both execute and select_objects must
            // refuse each one.
            foreach (var stale in new[] { null, With("documentSerial", (uint)state["documentSerial"] + 1), With("commandEpoch", (long)state["commandEpoch"] + 1), With("prompt", "Radius <1>") })
            {
                Assert.False((bool)_host.Send(new { op = "execute", script = "_Sphere 0,0,0 1", expectedCommand = "Sphere", requestId = Guid.NewGuid().ToString(), expectedState = stale })["ok"]);
                Assert.False((bool)_host.Send(new { op = "select_objects", objectType = "Curve", expectedState = stale })["ok"]);
            }
            var summary = _host.Data(new { op = "scene_summary" })["counts"];
            Assert.Equal(1, (int)summary["objects"]);
            Assert.Equal(0, (int)summary["selected"]);
            Assert.True((bool)_host.Send(new { op = "select_objects", objectType = "Curve", expectedState = state })["ok"]);
        }

        [Fact]
        public void ExecuteRefusesAScriptThatIsNotOneDeclaredCommand()
        {
            _host.NewDocument();
            Assert.False((bool)_host.Execute("_Circle 0,0,0 1\n_Sphere 0,0,0 1", "Circle")["ok"]);
            Assert.False((bool)_host.Execute("_Circle 0,0,0" + new string(' ', 4090) + "1", "Circle")["ok"]);
            Assert.False((bool)_host.Execute("_Sphere 0,0,0 1", "Circle")["ok"]);
            Assert.Equal(0, ObjectCount());
            // The refused script is 4104 characters long and this one is 4084, so the dispatcher's
            // length limit lies between the two.
            Assert.True((bool)_host.Execute("_Circle 0,0,0" + new string(' ', 4070) + "1", "Circle")["ok"]);
        }
    }
}
