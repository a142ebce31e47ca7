using System.Reactive.Subjects;
using System.Reactive.Linq;
using System.Reactive.Concurrency;
using Newtonsoft.Json;
using Stateless;

namespace Jalvotec.Core
{
    /// <summary>
    /// Socket states run Closed, Opening, AwaitingAccount, then Ready; the triggers below move
    /// between them. Lost is a dropped connection, kept apart from a user's Close.
    /// </summary>
    enum SocketState
    {
        Closed, Opening, AwaitingAccount, Ready, Lost
    }

    enum SocketTrigger
    {
        Open, FinishOpen, SyncAccount, Close, Lose
    }
}
