/*
 * Implements the host debugger interface for a DevWeb script by driving a DevWeb process and a
 * Node inspector agent. Start reads the script folder from the -usr argument, refuses to run when
 * the inspector host already answers, then starts the process and connects the agent. The agent
 * calls back through INodeInspectorEventCallback with pauses, resumes, call stacks, evaluation
 * results and breakpoint ids. Pause, the Step calls and EvaluateExpression reset an event, send a
 * command and wait for the matching callback or for Exit. SetCallbacks must come first, since most
 * paths report through its CallbackProcessor.
 */
using IXVEVO.Utt.DebuggerInterface;
using IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger;
using IXVEVO.LR.VuGen.DebuggerPluginApi;
using IXVEVO.LR.VuGen.DevWebIntegration.Common;

using IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger.JSDebugger;
using IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger.CallbackProcessors;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger
{

    public class DevWebDebuggerPlugin : IUttDebuggerInterface, INodeInspectorEventCallback
    {
        private Capabilities _capabilities = new Capabilities();
        private BreakpointList _breakpoints = new BreakpointList();
        private Options _options = new Options();
        private UttDebuggerInterfaceState _state = UttDebuggerInterfaceState.Idle;
       
        /// <summary>
        /// Suffix cut off an expression in EvaluateExpression before it is sent or used as a key.
        /// </summary>
        private const string NoGetSubs = "~NoGetSubs";

        /// <summary>
        /// Replay statuses passed to Exit: passed for a zero process exit code, failed for any
        /// other, and stopped for a user stop or a failed start.
        /// </summary>
        private const int CE_VUSER_PASSED = 9;
        private const int CE_VUSER_FAILED = 10;
        private const int CE_VUSER_STOPPED = 11;
        private const int CE_VUSER_ERROR = 12;

        private NodeInspectorAgent _nodeInspectorAgent;
        private DevWebProcess _devWebProcess;
        private CallbackProcessor _callbackProcessor;
        private Position _lastStepPosition = null;
        private CallStack _currentCallStack = new CallStack();
        /// <summary>
        /// Reset before each pause or step request; set by the Paused callback, or by Exit so no
        /// waiter hangs.
        /// </summary>
        private ManualResetEvent _stepFinishedEvent = new ManualResetEvent(false);
        /// <summary>
        /// Set once by Exit; it lets EvaluateExpression stop waiting when the run ends.
        /// </summary>
        private ManualResetEvent _exitedEvent = new ManualResetEvent(false);

        /// <summary>
        /// The first Paused callback is the startup stop, used to push breakpoints rather than
        /// shown to the user as a pause.
        /// </summary>
        private bool _firstLineArrived = false;
        private string _usrScriptFolder;

        private volatile bool _exited = false;    // set when process has exited

        /// <summary>
        /// Keeps DevWebProcess_Exited from calling Exit with a pass or fail status after a stop.
        /// </summary>
        private bool _stopButtonClicked = false;     // set when 'internal' stop has been clicked
        private object _lock = new object();

        /// <summary>
        /// One reusable result slot per expression text, filled by EvaluateResultGot and read by
        /// EvaluateExpression.
        /// </summary>
        private Dictionary<string, EvaluateResult> _evaluateResults = new Dictionary<string, EvaluateResult>();

        public DevWebDebuggerPlugin()
        {}

        public IUttDebuggerInterfaceBreakpointList Breakpoints => _breakpoints;

        public IUttDebuggerInterfaceCapabilities Capabilities => _capabilities;

        public UttDebuggerInterfaceState State
        {
            get => _state;
            // Writing the same value does nothing, and after exit only Idle is accepted. A change
            // reaches the host only once SetCallbacks has run.
            set
            {
                if (value != _state)
                {
                    if (_exited && value != UttDebuggerInterfaceState.Idle)
                    {
                        return;
                    }
                    UttDebuggerInterfaceState oldState = _state;
                    _state = value;
                    if (_callbackProcessor != null)
                    {
                        _callbackProcessor.StateChanged(new UttDebuggerInterfaceStateChangedEventArgs
                        {
                            NewState = value,
                            OldState = oldState
                        });
                    }
                }
            }
        }

        public ReadOnlyCollection<UttDebuggerInterfaceOutputMessageEventArgs> Build(string command)
        {
            throw new NotImplementedException();
        }

        public ReadOnlyCollection<UttDebuggerInterfaceOutputMessageEventArgs> Compile(string command)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Releases the paused senders, then resumes the agent; State turns Running when the
        /// Resumed callback arrives.
        /// </summary>
        public void ContinueExecution()
        {
            CheckState(UttDebuggerInterfaceState.Paused);

            _callbackProcessor.ContinueAll();
            _nodeInspectorAgent.Resume();
        }

        /// <summary>
        /// Ready is manual-reset and is reset before each request, so one slot serves repeated
        /// evaluations of the same text.
        /// </summary>
        internal class EvaluateResult
        {
            internal string Value;
            internal string Type;
            internal ManualResetEvent Ready { get; private set; }
            internal EvaluateResult()
            {
                Ready = new ManualResetEvent(false);
            }
        }

        /// <summary>
        /// Blocks the caller until the inspector reports a result for the expression or the run
        /// exits; there is no timeout.
        /// </summary>
        public IUttDebuggerInterfaceWatch EvaluateExpression(string expression, string stackFrameId)
        {
            // "x~NoGetSubs" becomes "x"; a suffix at index 0 is kept, because the test is greater
            // than zero.
            int getFormattedIndex = expression.IndexOf(DevWebDebuggerPlugin.NoGetSubs);

            if (getFormattedIndex > 0)
            {
                expression = expression.Substring(0, getFormattedIndex);
            }

            if (!_evaluateResults.ContainsKey(expression))
            {
                _evaluateResults.Add(expression, new EvaluateResult());
            }

            EvaluateResult result = _evaluateResults[expression];
            result.Ready.Reset();
            _nodeInspectorAgent.EvaluateExpression(expression, stackFrameId);
            // If the exit event wins, Value and Type keep whatever the slot last held, which is
            // null for a new slot.
            WaitHandle.WaitAny(new WaitHandle[] { result.Ready, _exitedEvent });
            VariableValue value = new VariableValue();
            value.Name = expression;
            value.Value = result.Value;
            value.TypeName = result.Type;

            // An empty type or "ExpressionIncorrect" marks the watch Unknown.
            if (!string.IsNullOrEmpty(value.TypeName) && !value.TypeName.Equals("ExpressionIncorrect"))
            {
                value.State = UttDebuggerInterfaceVariableValueState.Normal;
            } 
            else
            {
                value.State = UttDebuggerInterfaceVariableValueState.Unknown;
            }

            return new Watch
            {
                Expression = expression,
                Value = value
            };
        }

        public IUttDebuggerInterfaceCallStack GetCallStack(int maxFrames)
        {
            // Returns a copy of the stack last stored by CallStackGot; maxFrames is not applied.
            return _currentCallStack.Clone() as CallStack;
        }

        public IUttDebuggerInterfaceLocalVariables GetLocalVariables(string stackFrameId)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Paused reads "IsPaused" to decide whether to stop at the first line; unknown names give
        /// null.
        /// </summary>
        public object GetOption(string name)
        {
            switch (name)
            {
                case Options.OptVugenDebuggerPlugin:
                    return _options;

                case Options.OptUseAnimatedRun:
                    return _options.UseAnimatedRun;

                case "IsPaused":
                    return _options.IsPaused;

                default:
                    return null;
            }
        }

        public IUttDebuggerInterfaceSourcePosition Pause()
        {
            // When already paused, an empty position comes back at once without asking the agent.
            if (this.State == UttDebuggerInterfaceState.Paused)
            {
                return new Position { };
            }

            CheckState(UttDebuggerInterfaceState.Running);
            // Pauses the senders first; the matching ContinueAll comes from ContinueExecution.
            _callbackProcessor.SendAllAndPauseAll();
            _stepFinishedEvent.Reset();
            _nodeInspectorAgent.Pause();
            // Blocks until Paused or Exit sets the event; if no position is stored, an empty one
            // is returned.
            _stepFinishedEvent.WaitOne();

            var position = _lastStepPosition;
            if (position == null)
            {
                position = new Position();
            }
            return position;
        }

        public void SetCallbacks(IUttDebuggerInterfaceCallbacks callbacks)
        {
            // Only one callbacks object is allowed per instance; a second call throws.
            if (_callbackProcessor != null)
            {
                throw new InvalidOperationException();
            }
            _callbackProcessor = new CallbackProcessor(callbacks);
        }

        public bool SetLocalVariableValue(string stackFrameId, string[] variableValueName, string newValue)
        {
            return false;
        }

        public void SetOption(string name, object value)
        {
            // Unknown names are ignored; the Boolean options need a boxed bool, or the cast
            // throws.
            switch (name)
            {
                case Options.OptVugenDebuggerPlugin:
                    _options = value as Options;
                    break;

                case Options.OptUseAnimatedRun:
                     _options.UseAnimatedRun = (Boolean) value;
                    break;

                case "IsPaused":
                    _options.IsPaused = (Boolean) value;
                    break;
            }
        }

        public void Start(string command)
        {
            CheckState(UttDebuggerInterfaceState.Idle);

            String usrScriptFolder = String.Empty;
            // The command is padded with spaces so -usr matches at either end. The value is either
            // a quoted path, which may contain spaces, or the shortest unquoted run before
            // whitespace. For run -usr "scripts\demo\demo.usr" -x, the quotes are trimmed and the
            // .usr ending reduces the path to scripts\demo.
            Regex regex = new Regex("\\s+-usr\\s+(\\\"[^\"]+\\\"|[^\"]+?)\\s+", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            Match match = regex.Match(" " + command + " ");
            if (match.Success && match.Groups.Count > 1)
            {
                usrScriptFolder = match.Groups[1].Value.Trim(new char[] { '"' });

                if (usrScriptFolder.EndsWith(".usr"))
                {
                    usrScriptFolder = Path.GetDirectoryName(usrScriptFolder);
                }
            }
            else
            {
                // A command with no -usr argument fails before any process or agent is created.
                throw new ArgumentException("Invalid command");
            }

            _usrScriptFolder = usrScriptFolder;

            try
            {
                var host = DevWebProcess.GetInspectorHost();
                // The agent is built first so the host can be probed before a process starts.
                _nodeInspectorAgent = new NodeInspectorAgent(host, this, DevWebProcess.GetVuserScriptFolder());
                
                // Start is refused when the inspector host already answers.
                if (_nodeInspectorAgent.IsHostAvailable())
                {
                    throw new DevWebException(ReplayStrings.Node_Process_Already_Exists, null);
                }

                _devWebProcess = new DevWebProcess();
                _devWebProcess.Exited += DevWebProcess_Exited;
                _devWebProcess.DataReceived += DevWebProcess_DataReceived;
                // If Start returns false, nothing connects and State stays Idle.
                if (_devWebProcess.Start(usrScriptFolder))
                {
                    Thread.Sleep(1000);
                    _nodeInspectorAgent.Connect();
                    State = UttDebuggerInterfaceState.Running;
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
                StopDebuggingComponents();
                Exit(CE_VUSER_STOPPED);
            }
        }

        /// <summary>
        /// Requires Paused; at the next stop the Paused callback stores the position and sets the
        /// event.
        /// </summary>
        public IUttDebuggerInterfaceSourcePosition Step()
        {
            CheckState(UttDebuggerInterfaceState.Paused);

            _stepFinishedEvent.Reset();
            _nodeInspectorAgent.StepOver();
            _stepFinishedEvent.WaitOne();

            var position = _lastStepPosition;
            if (position == null)
            {
                position = new Position();
            }
            return position;
        }

        /// <summary>
        /// Same reset, request and wait sequence as Step, using StepInto.
        /// </summary>
        public IUttDebuggerInterfaceSourcePosition StepIn()
        {
            CheckState(UttDebuggerInterfaceState.Paused);
            _stepFinishedEvent.Reset();
            _nodeInspectorAgent.StepInto();
            _stepFinishedEvent.WaitOne();

            var position = _lastStepPosition;
            if (position == null)
            {
                position = new Position();
            }
            return position;
        }

        public IUttDebuggerInterfaceSourcePosition StepOut()
        {
            CheckState(UttDebuggerInterfaceState.Paused);

            _stepFinishedEvent.Reset();
            _nodeInspectorAgent.StepOut();
            _stepFinishedEvent.WaitOne();

            var position = _lastStepPosition;
            if (position == null)
            {
                position = new Position();
            }
            return position;
        }

        public void StopDebugging()
        {
            // Set before the components stop, so any process exit seen from now on is ignored by
            // DevWebProcess_Exited.
            _stopButtonClicked = true;
            StopDebuggingComponents();
            Exit(CE_VUSER_STOPPED);
        }

        public void Paused(string fileName, int lineNumber, string hitBreakpoint)
        {
            // First stop after connecting: breakpoints are pushed to the agent and execution
            // resumes, with no state change and no host event.
            if (!_firstLineArrived)
            {
                _firstLineArrived = true;

                if ((bool)this.GetOption("IsPaused"))
                {
                    _breakpoints.Add(Path.Combine(_usrScriptFolder, "main.js"), 1, 1, string.Empty);
                }

                _breakpoints.OnAdd += Breakpoints_OnAdd;
                _breakpoints.OnRemove += Breakpoints_OnRemove;

                foreach (var breakpoint in _breakpoints.GetAllBreakpoints())
                {
                    _nodeInspectorAgent.SetBreakpoint(breakpoint.FileName, breakpoint.LineNumber, breakpoint.LineColumn, breakpoint.Condition);
                }

                _nodeInspectorAgent.Resume();
                return;
            }

            // On later stops the position is recorded, the line number is published as a
            // parameter, State switches to Paused, and any Pause or step caller wakes up.
            _lastStepPosition = new Position(fileName, 1, lineNumber);
            SendParameterValue("IXVEVO.LR.VuGen.Internal.LineNumber", lineNumber.ToString());
            State = UttDebuggerInterfaceState.Paused;
            _stepFinishedEvent.Set();

            // Only a stop whose id matches a known breakpoint raises a breakpoint-hit event; any
            // other stop raises none.
            var bp = _breakpoints.FindById(hitBreakpoint);
            if (bp != null)
            {
                var eventArgs = new UttDebuggerInterfaceBreakpointHitEventArgs();
                bp.FunctionName = "";
                eventArgs.Breakpoint = bp;
                _callbackProcessor.SendBreakpointHit(eventArgs);
            }
        }

        public void Resumed()
        {
            State = UttDebuggerInterfaceState.Running;
        }

        public void CallStackGot(List<JSDebugger.Debugger.CallFrame> callFrames, JSDebugger.Runtime.StackTrace asyncStackTrace)
        {
            _currentCallStack.SetValue(callFrames, asyncStackTrace);
        }

        public void EvaluateResultGot(string expression, string value, string type)
        {
            // The expression must match the stripped text that EvaluateExpression used as the key.
            EvaluateResult result = _evaluateResults[expression];

            result.Type = type;
            result.Value = value;

            result.Ready.Set();
        }

        public void BreakpointSet(string breakpointId, string fileName, int lineNumber, string actualFileName, int actualLineNumber)
        {
            // Stores the agent's id against the requested file and line, so FindById and removal
            // work; the actual location is not kept.
            _breakpoints.SetId(fileName, lineNumber, breakpointId);
        }

        private void Breakpoints_OnRemove(object sender, Breakpoint bp)
        {
            // Uses the id recorded by BreakpointSet.
            _nodeInspectorAgent.RemoveBreakpoint(bp.Id);
        }

        private void Breakpoints_OnAdd(object sender, Breakpoint bp)
        {
            _nodeInspectorAgent.SetBreakpoint(bp.FileName, bp.LineNumber, bp.LineColumn, bp.Condition);
        }

        /// <summary>
        /// Any other data type is shown as Information.
        /// </summary>
        private static UttDebuggerInterfaceOutputMessageType ToUttMessageType(DevWebProcess.DataType devWebDataType)
        {
            switch (devWebDataType)
            {
                case DevWebProcess.DataType.Info:
                    return UttDebuggerInterfaceOutputMessageType.Information;
                case DevWebProcess.DataType.Warning:
                    return UttDebuggerInterfaceOutputMessageType.Warning;
                case DevWebProcess.DataType.Error:
                    return UttDebuggerInterfaceOutputMessageType.Error;
                default:
                    return UttDebuggerInterfaceOutputMessageType.Information;
            }
        }


        /// <summary>
        /// Checks run in order and the first hit wins. Iteration start and end come first, then
        /// transaction start and end, tested only inside a transaction message, then parameter
        /// substitution, saving and datapoint. A transaction message that is neither start nor end
        /// falls through to the later checks, and no match gives 0.
        /// </summary>
        static int ToUttMessageSubType(string message)
        {
            if (message.Contains(LogKeywords.Iteration_Start))
            {
                return 14;
            }
            else if (message.Contains(LogKeywords.Iteration_End))
            {
                return 15;
            }
            else if (message.Contains(LogKeywords.Transaction))
            {
                if (message.Contains(LogKeywords.Transaction_Start))
                {
                    return 11;
                }
                else if (message.Contains(LogKeywords.Transaction_End))
                {
                    return 12;
                }

            }
            if (message.Contains(LogKeywords.Parameter_Substitution))
            {
                return 20;
            }
            else if (message.Contains(LogKeywords.Saving_Parameter))
            {
                return 19;
            }
            else if (message.Contains(LogKeywords.Datapoint_Created))
            {
                return 18;
            }

            return 0;
        }

        /// <summary>
        /// Each line of process output goes straight to the host, with its type and subtype derived
        /// from the text.
        /// </summary>
        private void DevWebProcess_DataReceived(object sender, DevWebProcess.DataReceivedEventArgs e)
        {
            var output = new UttDebuggerInterfaceOutputMessageEventArgs();
            output.Message = e.Data;
            output.MessageType = ToUttMessageType(e.Type);
            output.SubType = ToUttMessageSubType(e.Data);

            _callbackProcessor.SendOutputMessage(output);
        }

        private void DevWebProcess_Exited(object sender, DevWebProcess.ExitEventArgs e)
        {
            // Skipped after StopDebugging, which has already called Exit.
            if (!_stopButtonClicked)
            {
                StopDebuggingComponents();
                Exit(e.ExitCode == 0 ? CE_VUSER_PASSED : CE_VUSER_FAILED);
            }
        }

        private void StopDebuggingComponents()
        {
            // Each stop has its own try, so a failure in one is reported without skipping the
            // other; the null checks cover a start that failed early.
            try
            {
                _nodeInspectorAgent?.Stop();
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
            try
            {
                _devWebProcess?.Stop();
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }

        }

        private void Exit(int replayStatus)
        {
            // The lock and _exited make this run once, for whichever of StopDebugging, process
            // exit or a failed start gets here first.
            lock (_lock)
            {
                if (!_exited)
                {
                    try
                    {
                        // The setter ignores same-value writes, so an Idle run is moved to Running
                        // first; otherwise the final switch to Idle would raise no state-change
                        // event.
                        if (State == UttDebuggerInterfaceState.Idle)
                        {
                            State = UttDebuggerInterfaceState.Running;
                        }
                        SendReplayStatus(replayStatus);
                        _callbackProcessor.SendAllAndShutdown();
                    }
                    finally
                    {
                        // _exited is set before State, so only Idle passes the setter from here
                        // on; the finally block runs even if sending throws.
                        _exited = true;
                        State = UttDebuggerInterfaceState.Idle;
                        // Releases any caller still blocked in Pause, a step or a watch so it does
                        // not hang after exit.
                        _stepFinishedEvent.Set();
                        _exitedEvent.Set();
                    }
                }
            }
        }

        private void SendReplayStatus(int replayStatus)
        {
            UttDebuggerInterfaceOutputMessageEventArgs output = new UttDebuggerInterfaceOutputMessageEventArgs();
            // The message text is the status number, for example "9" for a passed run.
            output.Message = replayStatus.ToString();
            output.MessageType = UttDebuggerInterfaceOutputMessageType.Information;
            output.SubType = CE_VUSER_FAILED;
            output.SourcePosition = null;
            _callbackProcessor.ReplayStatus(output);
        }

        private void CheckState(UttDebuggerInterfaceState requiredState)
        {
            // Passes when State shares any bit with requiredState; otherwise a plain Exception is
            // thrown.
            if ((this.State & requiredState) == 0)
            {
                throw new Exception("Invalid debugger state");
            }
        }

        /// <summary>
        /// Reports the exception message as an Error output; SetCallbacks must have run first.
        /// </summary>
        public void HandleException(Exception ex)
        {
            var output = new UttDebuggerInterfaceOutputMessageEventArgs();
            output.Message = ex.Message;
            output.MessageType = UttDebuggerInterfaceOutputMessageType.Error;
            _callbackProcessor.SendOutputMessage(output);
        }

        /// <summary>
        /// Buffered in the parameter dictionary rather than sent at once.
        /// </summary>
        private void SendParameterValue(string name, string value)
        {
            _callbackProcessor.SendParameter(name, value);
        }
    }
}
