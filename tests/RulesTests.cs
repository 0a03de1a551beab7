/*
 * Exercises the debugger parts that need no running process: the inspector message processor,
 * condition translation, the breakpoint list, the call stack, the callback processor, config
 * loading and run-section options. InspectorEvents turns each notification from MessageProcessor
 * into a string, so assertions compare whole call sequences in order. Two tests drive one object
 * from several threads. They check that ids stay with their breakpoints, and that concurrent sends
 * with state changes or shutdowns finish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger;
using IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger.CallbackProcessors;
using IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger.JSDebugger;
using IXVEVO.Utt.DebuggerInterface;
using Newtonsoft.Json.Linq;
using Xunit;
using DebuggerCallFrame = IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger.JSDebugger.Debugger.CallFrame;
using RuntimeCallFrame = IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger.JSDebugger.Runtime.CallFrame;
using RuntimeStackTrace = IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger.JSDebugger.Runtime.StackTrace;

namespace DevWebDebugger.Tests
{
    /// <summary>
    /// The rules that the jobs rest on, without a runner.
    /// </summary>
    public class RulesTests
    {
        /// <summary>
        /// Records what the message processor passes up.
        /// </summary>
        private class InspectorEvents : INodeInspectorEventCallback
        {
            /// <summary>
            /// One formatted entry per notification, in arrival order; call-stack data goes to
            /// Frames and AsyncStackTrace instead.
            /// </summary>
            public List<string> Calls = new List<string>();
            public List<DebuggerCallFrame> Frames;
            public RuntimeStackTrace AsyncStackTrace;

            public void Resumed() => Calls.Add("resumed");
            public void HandleException(Exception ex) => Calls.Add("error " + ex.Message);
            public void Paused(string fileName, int lineNumber, string hitBreakpoint) => Calls.Add($"paused {fileName}:{lineNumber} {hitBreakpoint}");
            public void EvaluateResultGot(string expression, string value, string type) => Calls.Add($"evaluated {expression} = {value} ({type})");
            public void BreakpointSet(string breakpointId, string fileName, int lineNumber, string actualFileName, int actualLineNumber)
                => Calls.Add($"set {breakpointId} {fileName}:{lineNumber} '{actualFileName}' {actualLineNumber}");

            public void CallStackGot(List<DebuggerCallFrame> callFrames, RuntimeStackTrace asyncStackTrace)
            {
                Frames = callFrames;
                AsyncStackTrace = asyncStackTrace;
            }
        }

        /// <summary>
        /// Reads the request id that the processor put on an outgoing message, so the test can
        /// build a reply carrying the same id.
        /// </summary>
        private static int IdOf(string message) => JObject.Parse(message)["id"].Value<int>();

        [Fact]
        public void PausedMessageGivesOneBasedLinesAndScriptNames()
        {
            var events = new InspectorEvents();
            var processor = new MessageProcessor(events, "/vuser");
            // These register script ids 7 and 8 with their urls, so later locations given only by
            // script id can be named.
            processor.ParseMessage("{'method':'Debugger.scriptParsed','params':{'scriptId':'7','url':'/s/main.js'}}");
            processor.ParseMessage("{'method':'Debugger.scriptParsed','params':{'scriptId':'8','url':'lib.js'}}");

            processor.ParseMessage("{'method':'Debugger.paused','params':{'reason':'other','hitBreakpoints':['bp1'],"
                + "'callFrames':[{'callFrameId':'f0','functionName':'f','location':{'scriptId':'7','lineNumber':2,'columnNumber':4}}],"
                + "'asyncStackTrace':{'callFrames':[{'functionName':'g','scriptId':'8','url':'','lineNumber':4}],"
                + "'parent':{'callFrames':[{'functionName':'h','scriptId':'9','url':'other.js','lineNumber':0}]}}}}");

            Assert.Equal(new[] { "paused /s/main.js:3 bp1" }, events.Calls);
            Assert.Equal("f0", events.Frames[0].callFrameId);
            RuntimeCallFrame first = events.AsyncStackTrace.callFrames[0];
            RuntimeCallFrame second = events.AsyncStackTrace.parent.callFrames[0];
            Assert.Equal(("/vuser/lib.js", 5), (first.url, first.lineNumber));
            Assert.Equal(("/vuser/other.js", 1), (second.url, second.lineNumber));
        }

        [Fact]
        public void RepliesAreMatchedToTheirRequests()
        {
            var events = new InspectorEvents();
            var processor = new MessageProcessor(events, "/vuser");
            string setBreakpoint = processor.CreateMessageForSetBreakpoint("/s/main.js", 3, 1, "load.config.runtime.iteration==2");
            int number = IdOf(processor.CreateMessageForEvaluateExpression("a", "f0"));
            // The second expression names nothing in scope; its reply below is an error object.
            int unknown = IdOf(processor.CreateMessageForEvaluateExpression("nope", "f0"));

            // The inspector gets a zero-based line.
            Assert.Equal(2, JObject.Parse(setBreakpoint)["params"]["lineNumber"].Value<int>());
            // Replies carry only an id, so the processor must look up which request each one
            // answers to report the original file and line. Here the reply has no actual location,
            // so the expected output has an empty file and -1.
            processor.ParseMessage("{'id':" + IdOf(setBreakpoint) + ",'result':{'breakpointId':'bp7'}}");
            processor.ParseMessage("{'id':" + number + ",'result':{'result':{'type':'number','value':3}}}");
            // An error result is expected as its className, with type ExpressionIncorrect instead
            // of the inspector's type.
            processor.ParseMessage("{'id':" + unknown + ",'result':{'result':{'type':'object','subtype':'error','className':'ReferenceError'}}}");
            // A second reply to a handled request is ignored.
            processor.ParseMessage("{'id':" + number + ",'result':{'result':{'type':'number','value':4}}}");

            // There are three entries, not four, because the repeated reply for the same id adds
            // nothing.
            Assert.Equal(new[]
            {
                "set bp7 /s/main.js:3 '' -1",
                "evaluated a = 3 (number)",
                "evaluated nope = ReferenceError (ExpressionIncorrect)"
            }, events.Calls);
        }

        [Theory]
        [InlineData("iteration = 2", "load.config.runtime.iteration==2")]
        [InlineData("iteration > 2", "load.config.runtime.iteration>2")]
        [InlineData("parameter 'p1' = 'v 1'", "load.params['p1']=='v 1'")]
        [InlineData("", "")]
        public void ConditionsAreTranslated(string condition, string expected)
        {
            // The expected strings show editor conditions turned into expressions over
            // load.config.runtime and load.params, with spaces around the operator dropped and "="
            // written as "==".
            Assert.Equal(expected, BreakpointConditionTranslator.ToNodeInspectorBpCondition(condition));
        }

        [Fact]
        public void BreakpointListKeepsOneBreakpointALineAndFindsItById()
        {
            var list = new BreakpointList();
            var changes = new List<string>();
            list.OnAdd += (s, bp) => changes.Add("add " + bp.Condition);
            list.OnRemove += (s, bp) => changes.Add("remove " + bp.Condition);

            // Adding the same line again, with the path in other letter case and another column,
            // replaces the first breakpoint. That gives the "remove first" and "add second" events
            // and one breakpoint in the list.
            list.Add("/s/main.js", 3, 1, "first");
            list.Add("/S/MAIN.JS", 3, 5, "second");
            list.SetId("/s/main.js", 3, "bp1");

            Assert.Equal("second", list.FindById("bp1").Condition);
            Assert.Single(list.GetAllBreakpoints());
            // The first delete by file and line finds the breakpoint even though column 1 differs
            // from the stored 5; the second finds nothing and returns false.
            Assert.True(list.Delete("/s/main.js", 3, 1));
            Assert.False(list.Delete("/s/main.js", 3, 1));
            Assert.Null(list.FindById("bp1"));
            Assert.Null(list.Find("/s/main.js", 3, 1));
            Assert.Equal(new[] { "add first", "remove first", "add second", "remove second" }, changes);
        }

        [Fact]
        public async Task IdsSetWhileAnotherThreadAddsAndDeletesStayWithTheirBreakpoints()
        {
            var list = new BreakpointList();
            // The writer adds line i%100 and deletes line (i+50)%100, so about half the lines
            // exist at any moment and each line keeps getting a new breakpoint object.
            var writer = Task.Run(() =>
            {
                for (int i = 0; i < 200000; i++)
                {
                    list.Add("/s/main.js", i % 100, 1, string.Empty);
                    list.Delete("/s/main.js", (i + 50) % 100, 1);
                }
            });
            DateTime deadline = DateTime.UtcNow.AddSeconds(20);
            // The main thread keeps setting ids on the same lines while the writer runs, for at
            // most 20 seconds.
            for (int i = 0; !writer.IsCompleted && DateTime.UtcNow < deadline; i++)
            {
                list.SetId("/s/main.js", i % 100, "bp" + i % 100);
            }

            // WaitAsync throws a TimeoutException if the writer has not finished within one more
            // second.
            await writer.WaitAsync(TimeSpan.FromSeconds(1));
            // Every breakpoint still found by id must be the same object that is found by its file
            // and line; an id left on a replaced breakpoint fails this.
            Assert.All(Enumerable.Range(0, 100).Select(i => list.FindById("bp" + i)).Where(bp => bp != null),
                bp => Assert.Same(bp, list.Find(bp.FileName, bp.LineNumber)));
        }

        [Fact]
        public void CallStackTagsAsyncParents()
        {
            var stack = new CallStack();
            var location = new IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger.JSDebugger.Debugger.Location { lineNumber = 3, url = "/s/main.js" };
            var async = new RuntimeStackTrace
            {
                callFrames = new List<RuntimeCallFrame> { new RuntimeCallFrame { functionName = "g", url = "/s/main.js", lineNumber = 7 } },
                parent = new RuntimeStackTrace { callFrames = new List<RuntimeCallFrame> { new RuntimeCallFrame { url = "/s/main.js", lineNumber = 9 } } }
            };

            // One frame from the paused event plus a two-level async chain.
            stack.SetValue(new List<DebuggerCallFrame> { new DebuggerCallFrame { callFrameId = "f0", location = location } }, async);

            var frames = Enumerable.Range(0, stack.Count).Select(i => stack.GetStackFrame(i)).ToList();
            // The expected list has the one frame first, then one frame per async level tagged
            // with its depth, and "(anonymous)" where no function name was given.
            Assert.Equal(new[] { "(anonymous)", "g (async-1)", "(anonymous) (async-2)" }, frames.Select(f => f.FunctionName));
            // Only the frame from the paused event carries a call frame id; async frames have an
            // empty one.
            Assert.Equal(new[] { "f0", "", "" }, frames.Select(f => f.Id));
            Assert.Equal(new[] { 3, 7, 9 }, frames.Select(f => f.LineNumber));
        }

        [Fact]
        public void ParametersReachTheEditorBeforeAStateChange()
        {
            var callbacks = new RecordingCallbacks();
            var processor = new CallbackProcessor(callbacks);

            // The parameter is queued before the state change, and Events is read only after
            // Shutdown.
            processor.SendParameter("p1", "v1");
            processor.StateChanged(new UttDebuggerInterfaceStateChangedEventArgs { OldState = UttDebuggerInterfaceState.Running, NewState = UttDebuggerInterfaceState.Paused });
            processor.Shutdown();

            var parameter = Assert.IsType<UttDebuggerInterfaceOutputMessageEventArgs>(callbacks.Events[0]);
            // The parameter is expected as an output message whose custom data joins name and
            // value as "p1=v1".
            Assert.Equal((13, "p1=v1"), (parameter.SubType, parameter.CustomData));
            Assert.IsType<UttDebuggerInterfaceStateChangedEventArgs>(callbacks.Events[1]);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TwoThreadsFlushingOrShuttingDownOneSenderBothFinish(bool shutdown)
        {
            var processor = new CallbackProcessor(new RecordingCallbacks());
            // The barrier is reused every round; it releases both threads at once so the output
            // send races the state change or shutdown.
            var barrier = new Barrier(2);
            var state = new UttDebuggerInterfaceStateChangedEventArgs { OldState = UttDebuggerInterfaceState.Running, NewState = UttDebuggerInterfaceState.Paused };

            for (int round = 0; round < 3000; round++)
            {
                // With shutdown, each round needs a new processor; without it, one processor takes
                // all 3000 rounds.
                processor = shutdown ? new CallbackProcessor(new RecordingCallbacks()) : processor;
                // Background threads keep a hung round from keeping the test process alive.
                var output = new Thread(() => { barrier.SignalAndWait(); processor.SendOutputMessage(new UttDebuggerInterfaceOutputMessageEventArgs()); }) { IsBackground = true };
                var stateChange = new Thread(() => { barrier.SignalAndWait(); if (shutdown) processor.Shutdown(); else processor.StateChanged(state); }) { IsBackground = true };
                output.Start();
                stateChange.Start();
                // Each thread gets 5 s to finish, and a failure names the round.
                Assert.True(output.Join(5000) && stateChange.Join(5000), "round " + round + " did not finish");
            }
            // Shuts down the processor still in use after the last round.
            processor.Shutdown();
        }

        [Fact]
        public void ConfigGivesTheInspectorHost()
        {
            string file = Path.GetTempFileName();
            // A YAML file with a jsInspector address and port; the expected host joins them as
            // "address:port".
            File.WriteAllText(file, "jsInspector:\n  address: 127.0.0.1\n  port: 9345\n");

            Assert.Equal("127.0.0.1:9345", DevWebConfigLoader.GetHost(file));
        }

        [Fact]
        public void ActionsInTheRunSection()
        {
            var options = new Options();
            // With default options, every action counts as being in the run section.
            Assert.True(options.ActionIsInRunSection("Other.js"));

            options.InActionOnly = true;
            options.RunSection.Add("Action");
            // With InActionOnly set, "Action.2.js" matches the run-section entry "Action", and
            // "Other.js", which is not listed, does not.
            Assert.True(options.ActionIsInRunSection("Action.2.js"));
            Assert.False(options.ActionIsInRunSection("Other.js"));
        }
    }
}
