using System.Reactive.Subjects;
using System.Reactive.Linq;
using System.Reactive.Concurrency;
using Newtonsoft.Json;
using Stateless;

namespace Jalvotec.Core
{
    /// <summary>
    /// Socket states run Closed, Opening, AwaitingAccount, then Ready; the triggers below move
    /// between them.
    /// </summary>
    enum SocketState
    {
        Closed, Opening, AwaitingAccount, Ready
    }

    enum SocketTrigger
    {
        Open, FinishOpen, SyncAccount, Close
    }
}
