/*
 * Runs actions either at once or later: the queue starts out deferring, so Add stores each action.
 * Setting IsDeferring to false runs the stored actions in the order they were added and clears
 * them. After that, Add runs actions at once. Both paths hold the same lock.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Core
{
    public class ActionQueue
    {
        private readonly IList<Action> _actions = new List<Action>();
        private readonly object _sync = new object();

        public bool IsDeferring
        {
            set
            {
                lock (_sync)
                {
                    if (value == _isDeferring) {
                        return;
                    }
                    _isDeferring = value;
                    if (!_isDeferring) {
                        // Stored actions run while the lock is held, so a concurrent Add waits and
                        // cannot run ahead of them.
                        RunAllAndClear();
                    }
                }
            }
        }

        private void RunAllAndClear ()
        {
            foreach (var action in _actions) {
                action();
            }
            _actions.Clear();
        }


        /// <summary>
        /// Starts true, so every Add made before IsDeferring is first set to false is queued.
        /// </summary>
        bool _isDeferring = true;

        public ActionQueue ()
        {
        }

        public void Add(Action action)
        {
            lock (_sync)
            {
                if (_isDeferring) {
                    _actions.Add(action);
                } else {
                    action();
                }
            }
        }
    }
}
