using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using System.Threading;

namespace IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger.JSDebugger
{
    public class NodeInspectorAgent: IDebugAction
    {
        /// <summary>
        /// This is null before connecting and after a close, and SendMsg does nothing while it is
        /// null.
        /// </summary>
        private WebSocket _client = null;
        private INodeInspectorEventCallback _eventCallback;
        private MessageProcessor _messageProcessor;
        private string _host;
        private string _wsDebuggerUrl;
        /// <summary>
        /// Connect reads this flag between its steps, so Stop called from another thread can abort
        /// it.
        /// </summary>
        private volatile bool _stop = false;
        private object _lock = new object();

        public NodeInspectorAgent(string host, INodeInspectorEventCallback eventCallback, string vuserScriptFolder)
        {
            _host = host;
            _eventCallback = eventCallback;
            _messageProcessor = new MessageProcessor(_eventCallback, vuserScriptFolder);
        }

        public void Connect()
        {
            InternalConnect();
        }

        /// <summary>
        /// This expects "host:port". If the port does not parse it stays 0, and only a plain TCP
        /// connect is tried before the socket is disposed.
        /// </summary>
        public bool IsHostAvailable()
        {
            string[] hostPort = _host.Split(':');
            int port;
            int.TryParse(hostPort[1], out port);
            using (var tmpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                try
                {
                    tmpSocket.Connect(hostPort[0], port);
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return true;
        }

        private void HttpConnect()
        {
            string strResponse = string.Empty;
            int retryTimes = 0;
            // Retry 5 seconds to wait for debugger server fully ready
            while (retryTimes < 10)
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://" + _host + "/json");
                try
                {
                    using (WebResponse response = request.GetResponse())
                    {
                        using (System.IO.StreamReader reader = new System.IO.StreamReader(response.GetResponseStream()))
                        {
                            strResponse = reader.ReadToEnd();
                            // The first successful read ends the loop. After ten failures the
                            // response stays empty and no URL is stored.
                            break;
                        }
                    }
                }
                catch (System.Net.WebException)
                {
                    // may raise exception, but ignore it.
                }
                retryTimes++;
                // A Stop during the retries ends them with an exception instead of waiting them
                // out.
                CheckIfStopped();
                Thread.Sleep(500);
            }

            if (string.IsNullOrEmpty(strResponse))
            {
                return;
            }

            // Only the first target in the list is used.
            JArray targets = JArray.Parse(strResponse);
            if (targets != null && targets.Count > 0)
            {
                JObject jsonObj = targets[0] as JObject;
                _wsDebuggerUrl = jsonObj["webSocketDebuggerUrl"].ToString();
            }
        }

        private void OnClose(object sender, CloseEventArgs e)
        {
            // Clearing the client makes later commands no-ops instead of sends on a closed socket.
            _client = null;
        }

        private void OnMessage(object sender, MessageEventArgs e)
        {
            // This runs on the websocket's thread, so all parsing and callbacks happen there.
            _messageProcessor.ParseMessage(e.Data);
        }

        private void OnOpen(object sender, EventArgs e)
        {
        }

        private void OnError(object sender, ErrorEventArgs e)
        {
            // Raised on the websocket's event thread, where no caller would catch a throw, so the
            // error is handed to the session.
            _eventCallback.HandleException(new NodeInspectorException(string.Format("Debug channel closed by error: {0}", e.Message), e.Exception));
        }

        private void InternalConnect()
        {
            HttpConnect();
            CheckIfStopped();
            // An empty URL means the HTTP polling failed or the target list was empty.
            if (string.IsNullOrEmpty(_wsDebuggerUrl))
                throw new NodeInspectorException("Failed to get websocket debugger url", null);
            // The lock orders socket creation against Stop's close of _client.
            lock (_lock)
            {
                _client = new WebSocket(_wsDebuggerUrl);
                _client.OnMessage += OnMessage;
                _client.OnOpen += OnOpen;
                _client.OnError += OnError;
                _client.OnClose += OnClose;
                _client.Connect();
            }
            // This check follows the connect, so a Stop during the handshake ends before any setup
            // message is sent.
            CheckIfStopped();
            Setup();
        }

        private void CheckIfStopped()
        {
            if (_stop)
            {
                throw new NodeInspectorException("DevWeb process has ended, abort debugging", null);
            }
        }

        private void SendMsg(string msg)
        {
            _client?.Send(msg);
        }

        public void Setup()
        {
            var messages = _messageProcessor.CreateMessagesForSetup();
            foreach (var msg in messages)
            {
                SendMsg(msg);
            }
        }

        public void Pause()
        {
            SendMsg(_messageProcessor.CreateMessageForPause());
        }

        public void Resume()
        {
            SendMsg(_messageProcessor.CreateMessageForResume());
        }

        public void StepOver()
        {
            SendMsg(_messageProcessor.CreateMessageForStepOver());
        }

        public void StepInto()
        {
            SendMsg(_messageProcessor.CreateMessageForStepInto());
        }

        public void StepOut()
        {
            SendMsg(_messageProcessor.CreateMessageForStepOut());
        }

        public void Stop()
        {
            // The flag is set before taking the lock, so a connect in progress sees it at its next
            // check.
            _stop = true;
            lock (_lock)
            {
                _client?.Close();
                _client = null;
            }
        }

        public void EvaluateExpression(string expression, string stackFrameId)
        {
            SendMsg(_messageProcessor.CreateMessageForEvaluateExpression(expression, stackFrameId));
        }

        public void SetBreakpoint(string fileName, int lineNumber, int lineColumn, string condition)
        {
            // VuGen's condition text is translated into a JavaScript expression before being sent.
            // An empty result adds no condition.
            SendMsg(_messageProcessor.CreateMessageForSetBreakpoint(fileName, lineNumber, lineColumn, BreakpointConditionTranslator.ToNodeInspectorBpCondition(condition)));
        }

        public void RemoveBreakpoint(string breakpointId)
        {
            SendMsg(_messageProcessor.CreateMessageForRemoveBreakpoint(breakpointId));
        }

    }
}
