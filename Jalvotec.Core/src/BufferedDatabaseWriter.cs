/*
 * Batches database writes. Callers queue actions that take the SQLite connection, and a throttler
 * later runs everything queued so far inside one transaction. The same lock guards the buffer
 * while queuing and while the batch runs, so an action queued during a flush waits and goes into
 * the next batch.
 */
using System;
using System.Collections.Generic;
using SQLite.Net;

namespace Jalvotec.Core {
    internal class BufferedDatabaseWriter {
        /// <summary>
        /// Passed to the Throttler as its window. Enqueues that arrive within one window are meant
        /// to share a flush.
        /// </summary>
        private const int WriteThrottleTime = 1500;
        private readonly SQLiteConnection _sqlConnection;
        private readonly Throttler _writeThrottler = new Throttler(WriteThrottleTime);
        private readonly List<Action<SQLiteConnection>> _actionsBuffer = new List<Action<SQLiteConnection>>();
        private readonly object _actionsLock = new object();

        internal BufferedDatabaseWriter(SQLiteConnection sqlConnection)
        {
            _sqlConnection = sqlConnection;
        }

        internal void EnqueueAction(Action<SQLiteConnection> action)
        {
            lock (_actionsLock) {
                _actionsBuffer.Add(action);
            }
            _writeThrottler.Fire(PerformActions);
        }

        private void PerformActions()
        {
            lock (_actionsLock) {
                try {
                    _sqlConnection.RunInLockAndMeasure(() =>
                        _sqlConnection.RunInTransaction(() => {
                            // Actions run in the order they were queued, all inside one
                            // transaction.
                            foreach (var action in _actionsBuffer) {
                                action.Invoke(_sqlConnection);
                            }
                        })
                    );
                } finally {
                    // The buffer is cleared after the transaction returns. If an action throws,
                    // the batch is rolled back and dropped, so it doesn't fail every later run.
                    _actionsBuffer.Clear();
                }
            }
        }
    }
}
