/*
 * Builds outgoing inspector protocol messages as single-line JSON carrying increasing ids, and
 * parses incoming ones. Creating an evaluate or set-breakpoint message records its id, so that the
 * matching reply can be routed to the right callback and then forgotten. Incoming events keep a
 * two-way map between script ids and full paths up to date, and they report pauses with 1-based
 * line numbers and resolved file names. Only replies to requests created by this instance are
 * recognized.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger.JSDebugger.Debugger;
using IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger.JSDebugger.Runtime;

namespace IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger.JSDebugger
{
    public static class NewtonJsonExtension
    {
        /// <summary>
        /// A missing key gives an empty string rather than null, so callers can compare the result
        /// directly.
        /// </summary>
        public static string GetValueSafe(this JObject obj, string key)
        {
            if (obj[key] != null)
                return obj[key].ToString();
            return string.Empty;
        }
    }

    public class MessageProcessor
    {
        /// <summary>
        /// This starts at 0, so the first message sent gets id 1.
        /// </summary>
        private int _sendMsgId;
        private INodeInspectorEventCallback _eventCallback;
        private string _vuserScriptFolder;
        /// <summary>
        /// The two maps are kept in step. A script that is parsed again under the same name drops
        /// its old id from _scriptIdToName.
        /// </summary>
        Dictionary<string, string> _scriptIdToName = new Dictionary<string, string>();
        Dictionary<string, string> _scriptNameToId = new Dictionary<string, string>();
        /// <summary>
        /// These hold pending requests keyed by message id, and each entry is removed when its
        /// reply arrives.
        /// </summary>
        private Dictionary<int, string> _expressions = new Dictionary<int, string>();
        private Dictionary<int, Location> _breakpoints = new Dictionary<int, Location>();

        public MessageProcessor(INodeInspectorEventCallback eventCallback, string vuserScriptFolder)
        {
            _eventCallback = eventCallback;
            _vuserScriptFolder = vuserScriptFolder;
        }

        /// <summary>
        /// JObject.Parse throws on text that is not a JSON object. A message with "method" is an
        /// event. A message with an integer "id" is a reply. Anything else is ignored.
        /// </summary>
        public void ParseMessage(string msg)
        {
            var jMsg = JObject.Parse(msg);
            if (jMsg["method"] != null)
            {
                JValue valMethod = jMsg["method"] as JValue;
                JObject param = jMsg["params"] as JObject;
                string methodName = valMethod.Value as String;
                switch (methodName)
                {
                    case "Debugger.resumed":
                        _eventCallback.Resumed();
                        break;
                    case "Debugger.scriptParsed":
                        {
                            var scriptId = param["scriptId"].ToString();
                            var name = param["url"].ToString();
                            // A script with no URL, such as code compiled at runtime, is left out
                            // of the map and keeps its id as its name.
                            if (string.IsNullOrEmpty(name))
                            {
                                break;
                            }
                            // A relative URL is resolved against the script folder. For example,
                            // "main.js" with folder "C:\s" becomes "C:\s\main.js", while a rooted
                            // path is kept as it is.
                            if (!Path.IsPathRooted(name))
                            {
                                name = Path.Combine(_vuserScriptFolder, name);
                            }

                            // If "a.js" was id 5 and is now parsed as id 9, id 5 is removed, so it
                            // no longer resolves to "a.js".
                            if (_scriptNameToId.ContainsKey(name))
                            {
                                _scriptIdToName.Remove(_scriptNameToId[name]);
                            }

                            _scriptNameToId[name] = scriptId;
                            _scriptIdToName[scriptId] = name;
                        }
                        break;
                    case "Debugger.paused":
                        {
                            PausedParams pausedParams = param.ToObject(typeof(PausedParams)) as PausedParams;

                            var fileName = string.Empty;
                            var lineNumber = 0;
                            var hitBreakpoint = string.Empty;

                            // call stack info
                            var callStacks = pausedParams?.callFrames;
                            if (callStacks != null && callStacks.Count > 0)
                            {
                                foreach (var frame in callStacks)
                                {
                                    frame.location.lineNumber += 1;
                                    frame.location.url = GetScriptNameFromId(frame.location.scriptId);
                                }
                                // The top frame gives the paused location.
                                fileName = callStacks[0].location.url;
                                lineNumber = callStacks[0].location.lineNumber;
                            }

                            // The reason to pause
                            if (pausedParams != null && pausedParams.hitBreakpoints?.Count > 0)
                            {
                                // Only the first hit breakpoint is reported.
                                hitBreakpoint = pausedParams.hitBreakpoints[0];
                            }

                            var asyncStack = pausedParams?.asyncStackTrace;
                            // This walks the chain of parent traces. Each async frame gets a
                            // 1-based line. An empty url is looked up by script id, and a relative
                            // one is combined with the script folder.
                            while (asyncStack != null && asyncStack.callFrames != null)
                            {
                                foreach (var frame in asyncStack.callFrames)
                                {
                                    frame.lineNumber += 1;
                                    if (String.IsNullOrEmpty(frame.url))
                                    {
                                        frame.url = GetScriptNameFromId(frame.scriptId);
                                    }
                                    else if (!Path.IsPathRooted(frame.url))
                                    {
                                        frame.url = Path.Combine(_vuserScriptFolder, frame.url);
                                    }
                                }
                                asyncStack = asyncStack.parent;
                            }

                            // CallStackGot runs before Paused, and it may receive null frames and
                            // a null async trace.
                            _eventCallback.CallStackGot(callStacks, pausedParams?.asyncStackTrace);
                            _eventCallback.Paused(fileName, lineNumber, hitBreakpoint);
                        }
                        break;
                    case "Debugger.scriptFailedToParse":
                    case "Debugger.breakpointResolved":
                        break;
                    case "Runtime.executionContextCreated":
                        break;
                    default:
                        break;
                }
            }
            else if (jMsg["id"] is JToken && jMsg["id"].Type == JTokenType.Integer)
            {
                var id = jMsg["id"].Value<int>();
                // Evaluation requests are checked before breakpoint requests. Removing the entry
                // means a second reply with the same id is ignored.
                if (_expressions.ContainsKey(id))
                {
                    var expression = _expressions[id];
                    _expressions.Remove(id);
                    string resultType = string.Empty;
                    string resultValue = string.Empty;
                    // The value is read from result.result. An error subtype is reported as
                    // "ExpressionIncorrect" with the class name as its value. A missing result
                    // gives an empty type and value.
                    var evaluationResult = (jMsg["result"] as JObject)?["result"] as JObject;
                    if (evaluationResult != null)
                    {
                        if (evaluationResult.GetValueSafe("subtype") == "error")
                        {
                            resultType = "ExpressionIncorrect";
                            resultValue = evaluationResult.GetValueSafe("className");
                        }
                        else
                        {
                            resultType = evaluationResult.GetValueSafe("type");
                            resultValue = evaluationResult.GetValueSafe("value");
                        }
                    }

                    _eventCallback.EvaluateResultGot(expression, resultValue, resultType);
                }
                else if (_breakpoints.ContainsKey(id))
                {
                    var breakpoint = _breakpoints[id];
                    _breakpoints.Remove(id);

                    string breakpointId = string.Empty;
                    string actualFileName = string.Empty;
                    var actualLineNumber = -1;

                    var breakpointResult = jMsg["result"] as JObject;
                    if (breakpointResult != null)
                    {
                        breakpointId = breakpointResult.GetValueSafe("breakpointId");
                    }
                    // The file and 1-based line reported are those that were requested, together
                    // with the id taken from the reply.
                    _eventCallback.BreakpointSet(breakpointId, breakpoint.url, breakpoint.lineNumber, actualFileName, actualLineNumber);
                }
            }
        }

        /// <summary>
        /// An unknown id is returned as the name, so callers always get a non-null label when given
        /// one.
        /// </summary>
        private string GetScriptNameFromId(string scriptId)
        {
            if (!_scriptIdToName.ContainsKey(scriptId))
            {
                return scriptId;
            }
            return _scriptIdToName[scriptId];
        }

        private string CreateMessage(string method, JObject args = null)
        {
            int ignore;

            return CreateMessage(method, out ignore, args);
        }

        private string CreateMessage(string method, out int msgId, JObject args = null)
        {
            JObject outerProp = new JObject();
            // The counter is pre-incremented, so this gives ids like
            // {"id":3,"method":"Debugger.resume"} with no whitespace.
            msgId = ++_sendMsgId;
            outerProp.Add("id", msgId);
            outerProp.Add("method", method);
            if (args != null)
            {
                outerProp.Add("params", args);
            }
            return outerProp.ToString(Newtonsoft.Json.Formatting.None);
        }

        public string CreateMessageForStepOver()
        {
            return CreateMessage("Debugger.stepOver");
        }

        public string CreateMessageForStepInto()
        {
            return CreateMessage("Debugger.stepInto");
        }

        public string CreateMessageForStepOut()
        {
            return CreateMessage("Debugger.stepOut");
        }

        public string CreateMessageForPause()
        {
            return CreateMessage("Debugger.pause");
        }

        public string CreateMessageForResume()
        {
            return CreateMessage("Debugger.resume");
        }

        public string CreateMessageForEvaluateExpression(string expression, string stackFrameId)
        {
            // returnByValue asks for the value itself rather than a reference to a remote object.
            JObject param = new JObject{
                { "callFrameId", stackFrameId},
                { "expression", expression },
                { "returnByValue", true},
                { "silent", true}
            };
            int msgId;
            var result = CreateMessage("Debugger.evaluateOnCallFrame", out msgId, param);
            _expressions[msgId] = expression;
            return result;
        }

        public string CreateMessageForSetBreakpoint(string fileName, int lineNumber, int lineColumn, string condition)
        {
            var location = new Location();
            location.url = fileName;
            location.lineNumber = lineNumber;
            location.columnNumber = lineColumn;
            JObject param = new JObject();
            // condition isn't empty when it's a conditional breakpoint
            if (!string.IsNullOrEmpty(condition))
            {
                param.Add("condition", condition);
            }
            param.Add("lineNumber", lineNumber - 1);
            param.Add("columnNumber", lineColumn);
            param.Add("url", fileName);
            int msgId;
            string result =  CreateMessage("Debugger.setBreakpointByUrl", out msgId, param);
            _breakpoints[msgId] = location;
            return result;
        }

        public string CreateMessageForRemoveBreakpoint(string breakpointId)
        {
            JObject param = new JObject{
                {  "breakpointId", breakpointId}
            };
            return CreateMessage("Debugger.removeBreakpoint", param);
        }

        /// <summary>
        /// The domains are enabled first. Then pausing on exceptions is turned off and async stacks
        /// are kept 32 frames deep. runIfWaitingForDebugger comes last, so the script starts only
        /// after the setup messages.
        /// </summary>
        public IEnumerable<string> CreateMessagesForSetup()
        {
            Collection<string> collection = new Collection<string>();

            var enabledProfiler = CreateMessage("Profiler.enable");
            var enabledRuntime = CreateMessage("Runtime.enable");
            var enabledDebugger = CreateMessage("Debugger.enable");
            var pauseOnExceptions = new JObject();
            pauseOnExceptions.Add("state", "none");
            var asyncCallStackDepth = new JObject();
            asyncCallStackDepth.Add("maxDepth", 32);
            collection.Add(enabledProfiler);
            collection.Add(enabledRuntime);
            collection.Add(enabledDebugger);
            collection.Add(CreateMessage("Debugger.setPauseOnExceptions", pauseOnExceptions));
            collection.Add(CreateMessage("Debugger.setAsyncCallStackDepth", asyncCallStackDepth));
            collection.Add(CreateMessage("Runtime.runIfWaitingForDebugger"));
            return collection;
        }

        public string CreateMessageForStop()
        {
            // Sent without params, so it only asks the runtime to end the running script.
            return CreateMessage("Runtime.terminateExecution");
        }
    }

}
