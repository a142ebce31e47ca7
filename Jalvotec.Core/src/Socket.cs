/*
 * Connection state machine built on Stateless. Open moves Closed or Lost to Opening and asks the
 * factory for a web socket; the socket's Opened callback then moves to AwaitingAccount, and
 * AccountReceived moves to Ready. Close and transport loss take any of those three states to
 * Closed or Lost, and both close and drop the web socket. Every state entered is pushed to
 * StateChanged, and every received message, whether sent alone or inside a JSON array, is pushed
 * to ReceivedMessage. Triggers are fired under one lock and are ignored when the current state
 * does not permit them.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Subjects;
using Stateless;

namespace Jalvotec.Core {
    internal class Socket : StateMachine<SocketState, SocketTrigger>, IWebSocketHost {
        /// <summary>
        /// Lets the Open trigger carry the cookie through to OpeningTransition, which passes it to
        /// the factory.
        /// </summary>
        private readonly StateMachine<SocketState, SocketTrigger>.TriggerWithParameters<string> _openTrigger;
        private readonly IWebSocketFactory _wsFactory;
        private readonly object _sync = new object();
        private readonly ISubject<SocketState> _stateSubject = new Subject<SocketState>();
        private readonly ISubject<UnicastMessageData> _receivedMessage = new Subject<UnicastMessageData>();
        private readonly string _wsUrl;
        /// <summary>
        /// Null in Closed and Lost. It is set on entering Opening and cleared by CloseTransition.
        /// </summary>
        private IWebSocket _ws;

        /// <summary>
        /// Builds the transition table. The public constructor chains here, so the table exists
        /// before the factory and URL are stored. The machine starts in Closed without running
        /// Closed's entry action.
        /// </summary>
        private Socket()
            :base(SocketState.Closed) {
            _openTrigger = this.SetTriggerParameters<string>(SocketTrigger.Open);
            Configure(SocketState.Closed)
                .OnEntry(CloseTransition)
                .Permit(SocketTrigger.Open, SocketState.Opening);
            Configure(SocketState.Lost)
                .OnEntry(CloseTransition)
                .Permit(SocketTrigger.Open, SocketState.Opening);
            // OnEntryFrom binds to the parameterized Open trigger, which is the only way into
            // Opening.
            Configure(SocketState.Opening)
                .OnEntryFrom(_openTrigger, OpeningTransition)
                .Permit(SocketTrigger.Close, SocketState.Closed)
                .Permit(SocketTrigger.Lose, SocketState.Lost)
                .Permit(SocketTrigger.FinishOpen, SocketState.AwaitingAccount);
            Configure(SocketState.AwaitingAccount)
                .OnEntry(GeneralTransition)
                .Permit(SocketTrigger.Close, SocketState.Closed)
                .Permit(SocketTrigger.Lose, SocketState.Lost)
                .Permit(SocketTrigger.SyncAccount, SocketState.Ready);
            Configure(SocketState.Ready)
                .OnEntry(GeneralTransition)
                .Permit(SocketTrigger.Close, SocketState.Closed)
                .Permit(SocketTrigger.Lose, SocketState.Lost);
        }

        internal Socket(IWebSocketFactory wsFactory, string wsUrl)
            :this() {
            _wsFactory = wsFactory;
            _wsUrl = wsUrl;
        }

        internal IObservable<SocketState> StateChanged {
            get { return _stateSubject; }
        }

        internal IObservable<UnicastMessageData> ReceivedMessage {
            get { return _receivedMessage; }
        }

        [System.Diagnostics.Conditional("DEBUG")]
        private void HandleAnyTransition(Transition transition) {
        }

        /// <summary>
        /// Stateless throws on a trigger the current state does not permit, so CanFire turns such
        /// calls into no-ops. Examples are Close while already Closed, or AccountReceived before
        /// the socket has opened.
        /// </summary>
        private bool FireSafe(SocketTrigger trigger) {
            if (CanFire(trigger)) {
                Fire(trigger);
                return true;
            }
            return false;
        }

        private bool FireSafe<T>(StateMachine<SocketState, SocketTrigger>.TriggerWithParameters<T> trigger, T arg) {
            if (CanFire(trigger.Trigger)) {
                Fire(trigger, arg);
                return true;
            }
            return false;
        }

        internal void Open(string cookie) {
            lock(_sync) {
                FireSafe(_openTrigger, cookie);
            }
        }

        internal void AccountReceived() {
            lock(_sync) {
                FireSafe(SocketTrigger.SyncAccount);
            }
        }

        internal void Close() {
            lock(_sync) {
                FireSafe(SocketTrigger.Close);
            }
        }

        /// <summary>
        /// Runs on entering Closed or Lost. Those states are reached only from Opening,
        /// AwaitingAccount or Ready, where _ws has been set.
        /// </summary>
        private void CloseTransition(Transition transition) {
            _ws.Close();
            _ws = null;
            NotifyTransition(transition);
        }

        private void OpeningTransition(string cookie, Transition transition) {
            _ws = _wsFactory.Open(this, _wsUrl, cookie);
            NotifyTransition(transition);
        }

        private void GeneralTransition(Transition transition) {
            NotifyTransition(transition);
        }

        private void NotifyTransition(Transition transition) {
            var state = transition.Destination;
            _stateSubject.OnNext(state);
        }

        public void Send(object content) {
            lock(_sync) {
                // Sending is allowed only after the transport has opened. In Closed, Lost or
                // Opening the content is dropped without an error.
                if (State != SocketState.AwaitingAccount && State != SocketState.Ready) {
                    return;
                }
                // Strings are sent unchanged, so JSON that is already serialized is not encoded
                // again. Any other object goes through the shared serializer.
                var serialized = content is string ? (string)content :
                    JsonSerializer.SharedSerializer.Serialize(content);
                _ws.Send(serialized);
            }
        }

        void IWebSocketHost.Opened() {
            lock(_sync) {
                FireSafe(SocketTrigger.FinishOpen);
            }
        }

        /// <summary>
        /// Runs without the lock. A payload starting with "[" is a batch whose messages are
        /// published one by one in array order; anything else is treated as a single message.
        /// Deserialization errors propagate to whoever called Received.
        /// </summary>
        void IWebSocketHost.Received(string content) {
            var serializer = JsonSerializer.SharedSerializer;
            try {
                if (content.StartsWith("[", StringComparison.Ordinal)) {
                    var batch = serializer.Deserialize<List<UnicastMessageData>>(content);
                    foreach (var message in batch) {
                        Receive(message);
                    }
                } else {
                    var message = serializer.Deserialize<UnicastMessageData>(content);
                    Receive(message);
                }
            } catch (Exception) {
                throw;
            }
        }

        /// <summary>
        /// A transport close or error moves the machine to Lost, which closes the transport like a
        /// user's Close but lets the session reconnect.
        /// </summary>
        void IWebSocketHost.Closed() {
            Lose();
        }

        void IWebSocketHost.Error() {
            Lose();
        }

        /// <summary>
        /// Lose is permitted only from Opening, AwaitingAccount and Ready, so a transport close
        /// that arrives after a Close call is ignored.
        /// </summary>
        private void Lose() {
            lock(_sync) {
                FireSafe(SocketTrigger.Lose);
            }
        }

        /// <summary>
        /// Subscribers run synchronously on the thread that delivered the content.
        /// </summary>
        private void Receive(UnicastMessageData message) {
            _receivedMessage.OnNext(message);
        }
    }
}
