/*
 * Drives the debugger end to end the way the editor does. Each test builds a script through
 * ScriptRun and adds breakpoints or options before Start. It then waits on the recorded callbacks
 * for hits, messages, state changes or the replay status before asserting on them. Some tests
 * reach below the debugger, to DevWebProcess, the DEVWEB_PATH environment variable or a loopback
 * port, all of which are process-wide. The "runner" collection accounts for this, since xUnit runs
 * the tests of one collection one after another.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger;
using IXVEVO.LR.VuGen.DevWebIntegration.Common;
using IXVEVO.Utt.DebuggerInterface;
using Xunit;

namespace DevWebDebugger.Tests
{
    /// <summary>
    /// The jobs, as the editor runs them: through the Factory's debugger, against the runner
    /// stand-in, on script folders written here.
    /// </summary>
    [Collection("runner")]
    public class JobTests
    {
        private const string Steps = "function inner() {\n    var x = 1;\n    return x;\n}\nvar a = inner();\nvar b = a + 1;\n";
        private const string Loop = "var end = Date.now() + 30000;\nwhile (Date.now() < end) {\n    load.params.n = Date.now();\n}\n";

        [Fact]
        public void FactoryCreatesAnIdleDebuggerWithItsCapabilities()
        {
            var factory = new Factory();
            IUttDebuggerInterface debugger = factory.CreateDebuggerInstance();

            // Before any Start the debugger is idle; it offers conditional breakpoints and step
            // out but not locals.
            Assert.Equal("DevWebVuGenDebugger", factory.Name);
            Assert.Equal(UttDebuggerInterfaceState.Idle, debugger.State);
            Assert.True(debugger.Capabilities.CanConditionalBreakpoints && debugger.Capabilities.CanStepOut);
            Assert.False(debugger.Capabilities.CanLocals);
        }

        [Fact]
        public void OptionsAreReadBack()
        {
            IUttDebuggerInterface debugger = new Factory().CreateDebuggerInstance();
            // A single option name updates the matching field of the combined Options object,
            // which GetOption returns under VugenDebuggerPluginOptions.
            debugger.SetOption("UseAnimatedRun", true);
            Assert.True(((Options)debugger.GetOption("VugenDebuggerPluginOptions")).UseAnimatedRun);

            // Setting the whole object replaces both fields, so UseAnimatedRun, set above, reads
            // false again; an unknown name gives null rather than throwing.
            debugger.SetOption("VugenDebuggerPluginOptions", new Options { IsPaused = true });
            Assert.Equal(true, debugger.GetOption("IsPaused"));
            Assert.Equal(false, debugger.GetOption("UseAnimatedRun"));
            Assert.Null(debugger.GetOption("Other"));
        }

        [Fact]
        public void StartRunsTheScriptWithItsRunLogic()
        {
            // Two iterations with a pacing of 1. The test reads the timestamps the script logs and
            // requires them at least 1000 ms apart, and the first state change must be to Running.
            using (var run = new ScriptRun("console.log('at ' + Date.now());\n", iterations: 2, pacing: 1))
            {
                run.Start();
                run.Callbacks.WaitForEnd();

                var messages = run.Callbacks.Messages.Select(m => m.Message).ToList();
                Assert.Contains("Starting iteration 2", messages);
                long[] times = messages.Where(m => m.StartsWith("at ")).Select(m => long.Parse(m.Substring(3))).ToArray();
                Assert.True(times.Length == 2 && times[1] - times[0] >= 1000, string.Join(", ", times));
                Assert.Equal(UttDebuggerInterfaceState.Running, run.Callbacks.States[0].NewState);
            }
        }

        [Fact]
        public void OutputCarriesTypesAndSubTypes()
        {
            // One console line for each kind of runner log line, plus one on stderr, so each can
            // be matched to its message type and sub type below.
            string script = string.Join("\n", "console.log('Transaction login started');", "console.log('Transaction login ended');",
                "console.log('Parameter substitution: p1');", "console.log('Saving parameter p2');", "console.log('Datapoint created');",
                "console.log('Warning: slow');", "console.error('on stderr');");
            using (var run = new ScriptRun(script))
            {
                run.Start();
                run.Callbacks.WaitForEnd();

                var messages = run.Callbacks.Messages.Select(m => (m.MessageType, m.SubType, m.Message)).ToList();
                const UttDebuggerInterfaceOutputMessageType Information = UttDebuggerInterfaceOutputMessageType.Information;
                // The asserts pin these sub types: 14 and 15 for iteration start and end, 11 and
                // 12 for transaction start and end, 20 for parameter substitution, 19 for saving
                // parameter and 18 for datapoint created. Warnings and stderr lines keep sub type
                // 0 and differ only by message type.
                Assert.Contains((Information, 14, "Starting iteration 1"), messages);
                Assert.Contains((Information, 11, "Transaction login started"), messages);
                Assert.Contains((Information, 12, "Transaction login ended"), messages);
                Assert.Contains((Information, 20, "Parameter substitution: p1"), messages);
                Assert.Contains((Information, 19, "Saving parameter p2"), messages);
                Assert.Contains((Information, 18, "Datapoint created"), messages);
                Assert.Contains((UttDebuggerInterfaceOutputMessageType.Warning, 0, "Warning: slow"), messages);
                Assert.Contains((UttDebuggerInterfaceOutputMessageType.Error, 0, "on stderr"), messages);
                Assert.Contains((Information, 15, "Ending iteration 1"), messages);
            }
        }

        [Theory]
        [InlineData("var a = 1;\n", "9")]
        [InlineData("throw new Error('boom');\n", "10")]
        public void RunEndsWithItsReplayStatus(string script, string status)
        {
            using (var run = new ScriptRun(script))
            {
                run.Start();
                run.Callbacks.WaitForEnd();

                Assert.Equal(status, run.Callbacks.ReplayStatus);
                Assert.Equal(UttDebuggerInterfaceState.Idle, run.Debugger.State);
            }
        }

        [Fact]
        public void BreakpointsStopAtTheirLines()
        {
            using (var run = new ScriptRun("var a = 1;\nvar b = 2;\nvar c = 3;\nvar d = 4;\n"))
            {
                run.Debugger.Breakpoints.Add(run.MainJs, 2, 1, string.Empty);
                run.Debugger.Breakpoints.Add(run.MainJs, 3, 1, string.Empty);
                run.Start();

                Assert.Equal(2, run.WaitForHit().Breakpoint.LineNumber);
                Assert.Equal(UttDebuggerInterfaceState.Paused, run.Debugger.State);
                Assert.Equal((run.MainJs, 2), (run.TopFrame.FileName, run.TopFrame.LineNumber));

                Assert.True(run.Debugger.Breakpoints.Delete(run.MainJs, 3, 1));
                run.Debugger.Breakpoints.Add(run.MainJs, 4, 1, string.Empty);
                run.Debugger.ContinueExecution();
                Assert.Equal(4, run.WaitForHit(2).Breakpoint.LineNumber);

                run.Debugger.ContinueExecution();
                run.Callbacks.WaitForEnd();
                Assert.Equal("9", run.Callbacks.ReplayStatus);
            }
        }

        [Fact]
        public void ClearedBreakpointsNoLongerStop()
        {
            using (var run = new ScriptRun("var a = 1;\nvar b = 2;\nvar c = 3;\n"))
            {
                run.Debugger.Breakpoints.Add(run.MainJs, 1, 1, string.Empty);
                run.Debugger.Breakpoints.Add(run.MainJs, 3, 1, string.Empty);
                run.Start();
                run.WaitForHit();

                run.Debugger.Breakpoints.Clear();
                run.Debugger.ContinueExecution();
                run.Callbacks.WaitForEnd();

                Assert.Single(run.Callbacks.Events.OfType<UttDebuggerInterfaceBreakpointHitEventArgs>());
                Assert.Equal("9", run.Callbacks.ReplayStatus);
            }
        }

        [Theory]
        [InlineData("iteration = 2")]
        [InlineData("parameter 'p1' = 'v2'")]
        public void ConditionalBreakpointStopsOnlyWhereItHolds(string condition)
        {
            using (var run = new ScriptRun("load.params['p1'] = 'v' + load.config.runtime.iteration;\nvar a = 1;\n", iterations: 2))
            {
                run.Debugger.Breakpoints.Add(run.MainJs, 2, 1, condition);
                run.Start();
                run.WaitForHit();

                // By the time of the one hit, the second iteration must have started, and after
                // continue no further hit may come.
                run.Callbacks.WaitFor(c => c.Messages.Any(m => m.Message == "Starting iteration 2"));
                run.Debugger.ContinueExecution();
                run.Callbacks.WaitForEnd();
                Assert.Single(run.Callbacks.Events.OfType<UttDebuggerInterfaceBreakpointHitEventArgs>());
            }
        }

        [Fact]
        public void PausedStartStopsAtTheFirstLine()
        {
            using (var run = new ScriptRun("var a = 1;\nvar b = 2;\n"))
            {
                run.Debugger.SetOption("IsPaused", true);
                run.Start();

                Assert.Equal((run.MainJs, 1), (run.WaitForHit().Breakpoint.FileName, run.TopFrame.LineNumber));
            }
        }

        [Fact]
        public void PauseStopsARunningScript()
        {
            using (var run = new ScriptRun(Loop))
            {
                run.Start();
                run.Callbacks.WaitFor(c => c.Messages.Any(m => m.Message == "Starting iteration 1"));
                // The line is out before console.log returns: a pause this early may stop in
                // Node's own code, so the script is given time to reach its loop.
                Thread.Sleep(1000);

                IUttDebuggerInterfaceSourcePosition position = run.Debugger.Pause();

                Assert.Equal(run.MainJs, position.FileName);
                Assert.InRange(position.LineNumber, 2, 3);
                Assert.Equal(UttDebuggerInterfaceState.Paused, run.Debugger.State);
            }
        }

        [Fact]
        public void StepsGiveTheNextPositionAndContinueRunsOn()
        {
            using (var run = new ScriptRun(Steps))
            {
                run.Debugger.Breakpoints.Add(run.MainJs, 5, 1, string.Empty);
                run.Start();
                run.WaitForHit();

                Assert.Equal(2, run.Debugger.StepIn().LineNumber);
                Assert.Equal(3, run.Debugger.Step().LineNumber);
                Assert.Equal(6, run.Debugger.StepOut().LineNumber);

                run.Debugger.ContinueExecution();
                run.Callbacks.WaitForEnd();
                // Continue must show up as a state change from Paused to Running.
                Assert.Contains(run.Callbacks.States, s => s.OldState == UttDebuggerInterfaceState.Paused && s.NewState == UttDebuggerInterfaceState.Running);
            }
        }

        [Fact]
        public async Task WatchGivesValueAndType()
        {
            using (var run = new ScriptRun(Steps))
            {
                run.Debugger.Breakpoints.Add(run.MainJs, 6, 1, string.Empty);
                run.Start();
                run.WaitForHit();

                IUttDebuggerInterfaceVariableValue value = run.Debugger.EvaluateExpression("a + 1", run.TopFrame.Id).Value;
                Assert.Equal(("2", "number", UttDebuggerInterfaceVariableValueState.Normal), (value.Value, value.TypeName, value.State));
                // An unknown name gives a value in the Unknown state rather than an exception.
                Assert.Equal(UttDebuggerInterfaceVariableValueState.Unknown, run.Debugger.EvaluateExpression("nope", run.TopFrame.Id).Value.State);

                // A watch that ends the script gets no result: the run's exit releases it.
                var ending = Task.Run(() => run.Debugger.EvaluateExpression("process.exit(0)", run.TopFrame.Id));
                // The wait is bounded, so a watch that never returns fails the test instead of
                // hanging it.
                Assert.Equal(UttDebuggerInterfaceVariableValueState.Unknown, (await ending.WaitAsync(TimeSpan.FromSeconds(20))).Value.State);
            }
        }

        [Fact]
        public void CallStackHasFramesAndAsyncParents()
        {
            string script = "async function outer() {\n    await null;\n    inner();\n}\nfunction inner() {\n    var x = 1;\n}\nawait outer();\n";
            using (var run = new ScriptRun(script))
            {
                run.Debugger.Breakpoints.Add(run.MainJs, 6, 1, string.Empty);
                run.Start();
                run.WaitForHit();

                IUttDebuggerInterfaceCallStack stack = run.Debugger.GetCallStack(int.MaxValue);
                var frames = Enumerable.Range(0, stack.Count).Select(i => stack.GetStackFrame(i)).ToList();
                Assert.Equal(("inner", 6), (frames[0].FunctionName, frames[0].LineNumber));
                Assert.Equal(("outer", 3), (frames[1].FunctionName, frames[1].LineNumber));
                // The async parent is found by its (async-1) suffix, file and line, not by its
                // position in the list.
                Assert.Contains(frames, f => f.FunctionName.EndsWith("(async-1)") && f.FileName == run.MainJs && f.LineNumber == 8);
            }
        }

        [Fact]
        public void PauseSendsTheLineNumberParameter()
        {
            using (var run = new ScriptRun(Steps))
            {
                run.Debugger.Breakpoints.Add(run.MainJs, 6, 1, string.Empty);
                run.Start();

                run.Callbacks.WaitFor(c => c.Messages.Any(m => m.SubType == 13 && m.CustomData == "IXVEVO.LR.VuGen.Internal.LineNumber=6"));
            }
        }

        [Fact]
        public void StopEndsThePausedRunner()
        {
            using (var run = new ScriptRun(Loop))
            {
                run.Debugger.Breakpoints.Add(run.MainJs, 3, 1, string.Empty);
                run.Start();
                run.WaitForHit();

                run.Debugger.StopDebugging();

                Assert.Equal("11", run.Callbacks.ReplayStatus);
                Assert.Equal(UttDebuggerInterfaceState.Idle, run.Debugger.State);
                // Reads each node process's command line from /proc, which ties this check to
                // Linux, and requires none of them to name the script's folder.
                Assert.DoesNotContain(Process.GetProcessesByName("node"), p => File.ReadAllText($"/proc/{p.Id}/cmdline").Contains(run.Folder));
            }
        }

        [Fact]
        public void CommandWithoutUsrIsRefused()
        {
            IUttDebuggerInterface debugger = new Factory().CreateDebuggerInstance();
            debugger.SetCallbacks(new RecordingCallbacks());

            // The command must carry -usr; -script alone makes Start throw ArgumentException.
            Assert.Throws<ArgumentException>(() => debugger.Start("-script main.js"));
        }

        [Fact]
        public void RunnerThatEndedByItselfStartsAgain()
        {
            string runner = Directory.CreateTempSubdirectory("runner-").FullName;
            string exe = Path.Combine(runner, "DevWeb.exe");
            // /bin/true, copied under the runner's name, exits at once with success, so each Start
            // is followed by an Exited event without any script running.
            File.Copy("/bin/true", exe);
            Environment.SetEnvironmentVariable("DEVWEB_PATH", runner);
            var process = new DevWebProcess();
            int exits = 0;
            // Interlocked keeps the count exact even if the handler runs on another thread while
            // SpinUntil reads it.
            process.Exited += (sender, e) => Interlocked.Increment(ref exits);

            // Two rounds, so a runner that ended by itself must not block the next one: the second
            // Start after Stop must succeed and raise a second exit.
            for (int run = 1; run <= 2; run++)
            {
                Assert.True(process.Start(runner));
                Assert.True(SpinWait.SpinUntil(() => exits == run, 10000));
                process.Stop();
            }
        }

        [Theory]
        [InlineData("no runner")]
        [InlineData("no config")]
        [InlineData("broken config")]
        [InlineData("port taken")]
        public void StartFailureIsReportedAndStops(string failure)
        {
            using (var run = new ScriptRun("var a = 1;\n"))
            {
                // A fresh empty folder for each case; the files it receives decide which failure
                // occurs.
                string runner = Directory.CreateTempSubdirectory("runner-").FullName;
                string config = Path.Combine(runner, "config.yml");
                var listener = new TcpListener(IPAddress.Loopback, 9345);
                // The no runner case leaves the folder without DevWeb.exe, and the other cases
                // copy it in.
                if (failure != "no runner")
                {
                    File.Copy(Path.Combine(ScriptRun.DevWebFolder, "DevWeb.exe"), Path.Combine(runner, "DevWeb.exe"));
                }
                if (failure == "broken config")
                {
                    // An unclosed flow sequence, so the config file exists but cannot be parsed.
                    File.WriteAllText(config, "jsInspector: [unclosed\n");
                }
                if (failure == "port taken")
                {
                    // The port taken case uses the real runner folder, so the executable and
                    // config are found, and only the listener on loopback port 9345 stands in the
                    // way.
                    runner = ScriptRun.DevWebFolder;
                    listener.Start();
                }
                Environment.SetEnvironmentVariable("DEVWEB_PATH", runner);
                string expected = failure switch
                {
                    "no runner" => ReplayStrings.DevWeb_Not_Found,
                    "no config" => string.Format(ReplayStrings.DevWeb_Config_Not_Found, config),
                    "broken config" => string.Format(ReplayStrings.DevWeb_Config_Parse_Error, config),
                    _ => ReplayStrings.Node_Process_Already_Exists
                };

                run.Start();
                // Stopped only once Start has returned, because the failure must already be
                // reported by then.
                listener.Stop();

                // The error must be the run's first message, with status 11 and the debugger back
                // to idle, the same ending as an explicit stop.
                var error = run.Callbacks.Messages.First();
                Assert.Equal((UttDebuggerInterfaceOutputMessageType.Error, expected), (error.MessageType, error.Message));
                Assert.Equal("11", run.Callbacks.ReplayStatus);
                Assert.Equal(UttDebuggerInterfaceState.Idle, run.Debugger.State);
            }
        }
    }
}
