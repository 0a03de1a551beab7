/*
 * Sends changed parameter values to the debugger callbacks in batches. Send returns at once when
 * nothing is modified. Otherwise it turns each modified entry into an information message whose
 * custom data is the serialized name and value, and passes them to OutputMessages at most
 * MessageBucketCount at a time.
 */
using System;
using System.Collections.Generic;
using IXVEVO.Utt.DebuggerInterface;

namespace IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger.CallbackProcessors
{
    internal partial class ParametersSender : Sender
    {
        const int MessageBucketCount = 1000;

        protected override void Send()
        {
            if (!_parameters.HasModified)
            {
                return;
            }
            List<ModifiedParameter> modified = _parameters.CopyModified();

            // The initial capacity is capped at the bucket size, because the list never holds more
            // than one bucket.
            List<UttDebuggerInterfaceOutputMessageEventArgs> resultMessages = new List<UttDebuggerInterfaceOutputMessageEventArgs>(Math.Min(modified.Count, MessageBucketCount));
            foreach (ModifiedParameter aParameter in modified)
            {
                resultMessages.Add(CreateParameterMessage(aParameter.Name, aParameter.Value));
                // With 2500 modified entries the loop flushes at 1000 and again at 2000, and the
                // check after the loop sends the last 500. ToArray hands each flush its own array
                // before Clear empties the list for reuse.
                if (resultMessages.Count == MessageBucketCount)
                {
                    _callbacks.OutputMessages(resultMessages.ToArray());
                    resultMessages.Clear();
                }
            }
            if (resultMessages.Count > 0)
            {
                _callbacks.OutputMessages(resultMessages.ToArray());
            }
        }

        internal static UttDebuggerInterfaceOutputMessageEventArgs CreateParameterMessage(string name, string value)
        {
            return new UttDebuggerInterfaceOutputMessageEventArgs()
            {
                MessageType = UttDebuggerInterfaceOutputMessageType.Information,
                SubType = 13,
                SourcePosition = null,
                CustomData = VuGen.DebuggerPluginApi.ParameterValue.SerializeToString(name, value),
            };
        }
    }
}
