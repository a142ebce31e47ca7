// The host's part of the Android stand-in: a console program that plays the phone. It creates
// the app's Application, runs OnCreate and starts the launcher activity, as Android would, then
// reads one command a line from standard input and prints the screen after each.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using Android.App;
using Android.Content;
using Android.Webkit;
using Android.Widget;
using Jalvotec.Droid;

namespace Jalvotec.Device
{
	public static class Program
	{
		const string Help = @"commands (ids are the layout's id names):
  show                          print the screen
  tap ID|TEXT                   tap a view, by id or by the text it shows
  type ID TEXT                  replace the text of a view with TEXT
  done ID                       press the keyboard's Done key in a text field
  menu ID                       choose an options menu item
  row ID N                      tap row N (from 0) of a list
  back | up                     go back | press Up in the action bar
  links ID                      list the links of the page a web view shows
  open ID URL                   let a web view navigate to URL
  scroll ID TOP                 scroll a web view's page to TOP pixels (0: its top)
  longpress ID URL              long-press the link to URL in a web view
  context TITLE                 choose an item of the context menu
  file PATH | camera PATH       answer the pending file-pick or camera request with a file
  register [TOKEN]              answer the push service's registration request
  push ROOM SENDER DIRECT TEXT  deliver a push message (DIRECT is true or false)
  notification tap|swipe        tap or swipe away the notification
  wait SECONDS                  let the app run
  quit";

		public static int Main(string[] args)
		{
			Start();
			Console.WriteLine(Help);
			Console.WriteLine(AndroidHost.ScreenText());
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				line = line.Trim();
				if (line.Length == 0 || line.StartsWith("#"))
					continue;
				Console.WriteLine("> " + line);
				if (line == "quit")
					break;
				try
				{
					Execute(line);
				}
				catch (Exception e)
				{
					Console.WriteLine("error: " + e.Message);
				}
				Console.WriteLine(AndroidHost.ScreenText());
			}
			return 0;
		}

		/// <summary>
		/// Starts the app as the phone does: its Application, then the launcher activity. The app's
		/// data and preferences live under the user's local application data.
		/// </summary>
		public static void Start()
		{
			var dir = AppContext.BaseDirectory;
			AndroidHost.Reset();
			AndroidHost.RegisterResources(Path.Combine(dir, "Resources"), typeof(Resource));
			AndroidHost.RegisterAssets(Path.Combine(dir, "Assets"));
			// A phone always has the app's data folder; Create makes it where the user has none yet.
			var data = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
			AndroidHost.PreferencesFolder = Path.Combine(data, "Jalvotec", "shared_prefs");
			AndroidHost.CreateApplication();
			AndroidHost.StartMainActivity();
			AndroidHost.RunFor(TimeSpan.FromSeconds(1));
		}

		/// <summary>
		/// Runs one command line, then lets the app answer for a second.
		/// </summary>
		public static void Execute(string line)
		{
			Run(line.Split(' ', 2)[0], line.Contains(' ') ? line.Split(' ', 2)[1] : string.Empty);
			AndroidHost.RunFor(TimeSpan.FromSeconds(1));
		}

		/// <summary>
		/// A view by its id name, or else the shown text view that shows exactly that text.
		/// </summary>
		static Android.Views.View View(string idOrText)
		{
			var id = AndroidHost.IdOf(idOrText);
			var view = id != null ? AndroidHost.FindView(id.Value)
				: AndroidHost.AllViews(AndroidHost.ScreenRoot).OfType<TextView>().FirstOrDefault(v => v.Text == idOrText && v.IsShown);
			return view ?? throw new ArgumentException("no view " + idOrText + " on screen");
		}

		/// <summary>
		/// The web view that is, or is inside, the named view.
		/// </summary>
		static WebView WebView(string id) =>
			AndroidHost.AllViews(View(id)).OfType<WebView>().FirstOrDefault() ?? throw new ArgumentException("no web view in " + id);

		/// <summary>
		/// The text field that is, or is inside, the named view (a search view, for one).
		/// </summary>
		static TextView TextField(string id) =>
			AndroidHost.AllViews(View(id)).OfType<TextView>().FirstOrDefault() ?? throw new ArgumentException("no text field in " + id);

		static AndroidHost.ExternalRequest Pending =>
			AndroidHost.PendingRequests.LastOrDefault() ?? throw new InvalidOperationException("no request is waiting for an answer");

		static void Run(string command, string rest)
		{
			var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
			switch (command)
			{
				case "show":
					break;
				case "tap":
					AndroidHost.Tap(View(rest));
					break;
				case "type":
					AndroidHost.Type(TextField(words[0]), rest.Substring(words[0].Length).TrimStart(), replaceAll: true);
					break;
				case "done":
					AndroidHost.PressImeAction(TextField(words[0]), Android.Views.InputMethods.ImeAction.Done);
					break;
				case "menu":
					AndroidHost.ChooseMenuItem(AndroidHost.IdOf(words[0]) ?? throw new ArgumentException("no id " + words[0]));
					break;
				case "row":
					AndroidHost.TapRow((AdapterView)View(words[0]), int.Parse(words[1]));
					break;
				case "back":
					AndroidHost.Back();
					break;
				case "up":
					AndroidHost.PressUp();
					break;
				case "links":
					var web = WebView(words[0]);
					var page = web.Url.StartsWith("http") ? new HttpClient().GetStringAsync(web.Url).Result : string.Empty;
					foreach (Match link in Regex.Matches(page, "href=\"([^\"]+)\"[^>]*>([^<]*)<"))
						Console.WriteLine("  " + link.Groups[2].Value + ": " + System.Net.WebUtility.HtmlDecode(link.Groups[1].Value));
					// The app's own pages are drawn by script: their links are the web addresses in
					// the data the app gave them, as render.js links them.
					foreach (var url in AndroidHost.ScriptsOf(web).SelectMany(s => Regex.Matches(s, @"\bhttps?://[^\s<""\\]+").Select(m => m.Value)).Distinct())
						Console.WriteLine("  " + url);
					break;
				case "open":
					AndroidHost.Navigate(WebView(words[0]), words[1]);
					break;
				case "scroll":
					AndroidHost.ScrollWebView(WebView(words[0]), int.Parse(words[1]));
					break;
				case "longpress":
					AndroidHost.LongPressLink(WebView(words[0]), words[1]);
					break;
				case "context":
					var menu = AndroidHost.ContextMenu ?? throw new InvalidOperationException("no context menu is open");
					var item = Enumerable.Range(0, menu.Size()).Select(menu.GetItem).FirstOrDefault(i => i.TitleFormatted.ToString() == rest)
						?? throw new ArgumentException("no item " + rest);
					AndroidHost.ChooseContextMenuItem(item.ItemId);
					break;
				case "file":
					AndroidHost.AnswerFilePick(Pending, words[0]);
					break;
				case "camera":
					AndroidHost.AnswerCamera(Pending, words[0]);
					break;
				case "register":
					var token = words.Length > 0 ? words[0] : "device-" + Guid.NewGuid().ToString("N");
					AndroidHost.SendBroadcast(new Intent(PushReceiver.RegistrationAction).PutExtra("registration_id", token));
					break;
				case "push":
					AndroidHost.SendBroadcast(new Intent(PushReceiver.ReceiveAction)
						.PutExtra("room_id", words[0]).PutExtra("sender_name", words[1]).PutExtra("direct", words[2])
						.PutExtra("text", string.Join(" ", words.Skip(3))));
					break;
				case "notification":
					var id = AndroidHost.Notifications.Keys.First();
					if (words[0] == "swipe") AndroidHost.SwipeNotification(id);
					else AndroidHost.TapNotification(id);
					break;
				case "wait":
					AndroidHost.RunFor(TimeSpan.FromSeconds(double.Parse(words[0], System.Globalization.CultureInfo.InvariantCulture)));
					break;
				default:
					Console.WriteLine(Help);
					break;
			}
		}
	}
}
