/*
 * Drains the shared OutputMessagesQueue and delivers its messages to the host in batches through
 * OutputMessages. Send takes the whole queue at once, then cuts it into batches bounded by an
 * estimated byte size and a message count. The two properties give the base Sender its thread name
 * and interval.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IXVEVO.Utt.DebuggerInterface;

namespace IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger.CallbackProcessors
{
    class OutputMessagesSender : Sender
    {
        private IUttDebuggerInterfaceCallbacks _callbacks;
        private OutputMessagesQueue _queue;

        private const int OutputMessagesSendInterval = 500;
        /// <summary>
        /// Used only as the starting list capacity, not as a batch limit.
        /// </summary>
        private const int OutputMessagesBucketCount = 500;

        private const int MaxMessageSize = 10 * 1024 * 1024;

        private const int MaxSendMessagesCount = 1024;

        internal OutputMessagesSender(IUttDebuggerInterfaceCallbacks callbacks, OutputMessagesQueue queue)
        {
            _callbacks = callbacks;
            _queue = queue;
        }

        protected override void Send()
        {
            if (_queue.Count == 0)
            {
                return;
            }

            Queue<UttDebuggerInterfaceOutputMessageEventArgs> messages = _queue.CopyAndClear();

            List<UttDebuggerInterfaceOutputMessageEventArgs> outputMessages = new List<UttDebuggerInterfaceOutputMessageEventArgs>(Math.Min(messages.Count, OutputMessagesBucketCount));

            int totalSize = 0;
            // A batch is flushed once it goes over either limit, so it includes the message that
            // crossed it. With small messages a batch holds 1025, because the check is count
            // greater than 1024.
            while (messages.Count > 0)
            {
                UttDebuggerInterfaceOutputMessageEventArgs message = messages.Dequeue();
                totalSize += GetMessageSize(message);
                outputMessages.Add(message);

                if (totalSize > MaxMessageSize || outputMessages.Count > MaxSendMessagesCount)
                {
                    _callbacks.OutputMessages(outputMessages.ToArray());
                    outputMessages.Clear();
                    totalSize = 0;
                }
            }

            // Sends the remainder, which is under both limits.
            if (outputMessages.Count > 0)
            {
                _callbacks.OutputMessages(outputMessages.ToArray());
            }
        }

        /// <summary>
        /// Estimates a message as 200 bytes plus two bytes per character of CustomData, Message and
        /// the source file name. A 100-character message with no custom data or position counts as
        /// 400.
        /// </summary>
        private int GetMessageSize(UttDebuggerInterfaceOutputMessageEventArgs message)
        {
            int totalSize = 200; // 200 bytes for all not mentioned fields

            if (!String.IsNullOrEmpty(message.CustomData))
            {
                totalSize += message.CustomData.Length * sizeof(char);
            }
            if (!String.IsNullOrEmpty(message.Message))
            {
                totalSize += message.Message.Length * sizeof(char);
            }
            if ((message.SourcePosition != null) && !String.IsNullOrEmpty(message.SourcePosition.FileName))
            {
                totalSize += message.SourcePosition.FileName.Length * sizeof(char);
            }

            return totalSize;
        }

        protected override string ThreadName
        {
            get
            {
                return "DevWebDebugger Output Messages sender";
            }
        }

        protected override int SendInterval
        {
            get
            {
                return OutputMessagesSendInterval;
            }
        }
    }
}
