using System;
using System.Linq;
using Android.App;
using Android.Views;
using Android.Webkit;
using Jalvotec.Core;
using Jalvotec.Device;
using Jalvotec.Droid;
using Xunit;

namespace Jalvotec.Tests
{
    [CollectionDefinition("Phone", DisableParallelization = true)]
    public class PhoneCollection
    {
    }

    /// <summary>
    /// The app on the Android stand-in, started and driven as the Device does, against its own
    /// server. The stand-in is one phone per process, so these tests run one at a time; the
    /// thread that creates a phone is its UI thread until it is disposed.
    /// </summary>
    public class Phone : IDisposable
    {
        public readonly ServerFixture Fixture = new ServerFixture();

        public Phone()
        {
            Environment.SetEnvironmentVariable("JALVOTEC_SERVER", Fixture.Server.BaseUrl + "/");
            Start(Fixture.NewFolder());
        }

        public string Folder { get; private set; }

        /// <summary>
        /// Starts the app anew on the data in folder, as the Device does after a restart.
        /// </summary>
        public void Start(string folder)
        {
            Stop();
            Folder = folder;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            Program.Start();
        }

        public Session Session => JalvotecApp.Instance.Session;

        public Activity Top => AndroidHost.TopActivity;

        public void Do(string line) => Program.Execute(line);

        public T View<T>(string id) where T : View => (T)AndroidHost.FindView(AndroidHost.IdOf(id).Value);

        public string Scripts(string webViewId) => string.Join("\n", AndroidHost.ScriptsOf(AndroidHost.AllViews(View<View>(webViewId)).OfType<WebView>().First()));

        public void Until(Func<bool> condition, string what) =>
            Assert.True(AndroidHost.RunUntil(condition, TimeSpan.FromSeconds(20)), "timed out waiting until " + what);

        /// <summary>
        /// Runs work of another device, such as a second Session, on the thread pool while this
        /// phone's UI queue keeps running.
        /// </summary>
        public T OffThread<T>(Func<T> work)
        {
            var task = System.Threading.Tasks.Task.Run(work);
            Until(() => task.IsCompleted, "the other device's work ends");
            return task.Result;
        }

        public void SignIn(string email, string password)
        {
            Do("type loginEmail " + email);
            Do("type loginPassword " + password);
            Do("tap loginButton");
            Until(() => Top is ConversationsActivity, "the conversations show");
        }

        void Stop()
        {
            if (JalvotecApp.Instance != null) JalvotecApp.Instance.Session.IsActive = false;
        }

        /// <summary>
        /// The stand-in made this thread its UI thread; the server stops without that context, as
        /// nothing pumps the UI queue any more.
        /// </summary>
        public void Dispose()
        {
            System.Threading.SynchronizationContext.SetSynchronizationContext(null);
            Stop();
            AndroidHost.Reset();
            Fixture.Dispose();
        }
    }
}
