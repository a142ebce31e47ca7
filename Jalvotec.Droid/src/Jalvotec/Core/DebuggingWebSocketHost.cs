/*
 * Wraps another IWebSocketHost. Opened, Closed and Error are forwarded directly, but each received
 * message is moved onto a single dedicated background thread. On that thread it times the queue
 * wait, deserializes the message once to get the message count and the first message's type, and
 * then times the wrapped host's Received call. The measured values stay in local variables. The
 * scheduler runs one task at a time, so the wrapped host gets messages in arrival order and off
 * the caller's thread.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Jalvotec.Core {
    public class DebuggingWebSocketHost : IWebSocketHost {
        private readonly IWebSocketHost _implementation;
        private TaskFactory _taskFactory;

        public DebuggingWebSocketHost (IWebSocketHost implementation) {
            _implementation = implementation;
            _taskFactory = new TaskFactory (new DedicatedThreadTaskScheduler ());
        }

        public void Opened () {
            _implementation.Opened ();
        }

        public void Received (string content) {
            // The stopwatch starts before the task is queued, so the first reading measures how
            // long the message waited for the dedicated thread.
            var sw = new Stopwatch ();
            sw.Start ();

            _taskFactory.StartNew (() => {
                sw.Stop ();
                var queueTime = sw.ElapsedMilliseconds;

                var deserializeTime = 0L;
                var messageCount = 1;
                var messageType = "unknown";

                // A leading '[' marks a JSON array batch. For example, "[{...},{...}]" gives
                // messageCount 2 and the first element's Type, while "[]" leaves the type as
                // "unknown".
                if (content.StartsWith ("[", StringComparison.Ordinal)) {
                    sw.Restart ();
                    // The content is parsed here only for measurement. The wrapped host receives
                    // the raw string and does its own parsing.
                    var messages = JsonSerializer.SharedSerializer.Deserialize<System.Collections.Generic.List<UnicastMessageData>> (content);
                    messageCount = messages.Count;
                    messageType = messages.Count > 0 ? messages [0].Type : messageType;
                    sw.Stop ();
                    deserializeTime = sw.ElapsedMilliseconds;
                } else {
                    sw.Restart ();
                    var message = JsonSerializer.SharedSerializer.Deserialize<UnicastMessageData> (content);
                    messageType = message.Type;
                    sw.Stop ();
                    deserializeTime = sw.ElapsedMilliseconds;
                }

                sw.Restart ();
                // If either Deserialize call above throws, the task faults before this line and
                // the wrapped host never receives that message.
                _implementation.Received (content);
                sw.Stop ();
                var sendTime = sw.ElapsedMilliseconds;
            });
        }

        public void Closed () {
            _implementation.Closed ();
        }

        public void Error () {
            _implementation.Error ();
        }
    }
}
