// The launcher plays the phone's part: it starts the club server's replacement (or uses the
// addresses given), points the app at it, creates MainActivity, prints the page on screen and
// reads commands (type `help`).
using System.Reflection;
using Android.App;
using Android.Content;
using Android.Webkit;
using ApiServer;
using Firebase.Messaging;
using Java.Interop;
using StandIn;
using TaldeBex.App.Code;
using TaldeBex.App.Droid;
using TaldeBex.App.Droid.Services;
using Xamarin.Essentials;

// Runs the Android activity from a console. Unless --api is given, it starts a ClubServer seeded
// from a JSON file. It points BaseContentPage at the API and web addresses, creates MainActivity,
// then loops over typed commands: taps, typing, prompt answers, script bridge calls, file chooser
// results, push messages and connectivity switches. After every command, Settle waits for the
// screen to stop changing and prints it only if it differs from what was last printed. Option
// returns the argument that follows a flag, or null.
string Option(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();

ClubServer server = null;
if (Option("--api") == null)
{
    server = await ClubServer.StartAsync(Seed.Load(Option("--seed") ?? Path.Combine(AppContext.BaseDirectory, "seed.json")),
        TimeSpan.FromMinutes(double.Parse(Option("--token-minutes") ?? "60")));
    Console.WriteLine($"Club server: API at {server.ApiUrl}, web pages at {server.BaseUrl}");
}
BaseContentPage.ApiUrl = Option("--api") ?? server.ApiUrl;
BaseContentPage.BaseUrl = Option("--web") ?? server.BaseUrl;
// The branding colours get defaults only when --branded is present; without it BrandedApp keeps
// whatever value it already had.
if (Option("--branded") != null)
{
    BaseContentPage.BrandedApp = Option("--branded");
    BaseContentPage.BrandedBackColour = Option("--back") ?? "#222222";
    BaseContentPage.BrandedTextColour = Option("--text") ?? "#FFFFFF";
}

var activity = new MainActivity();
// A MAIN intent carries no link, so SetRedirectPath leaves RedirectPath alone on start.
activity.Create(new Intent(Intent.ActionMain));
var screen = new Screen(activity);
var push = new PushNotificationFirebaseMessagingService();
string shown = null;

void Settle()
{
    // Waits until the screen has stayed the same for half a second, then prints it if it changed.
    string last = null;
    // Polls every 100 ms. Five equal renders in a row, about half a second, count as settled.
    // After 150 tries, about 15 seconds, it prints whatever was last rendered.
    for (int same = 0, tries = 0; same < 5 && tries < 150; tries++)
    {
        Thread.Sleep(100);
        var now = screen.Render();
        same = now == last ? same + 1 : 0;
        last = now;
    }
    if (last != shown) Console.Write("\n" + (shown = last));
}

// Reaches the object the web view registered under "droidBridge". With no web view, or no such
// interface, it throws, and the loop's catch reports this.
object Bridge() => screen.Web?.JavascriptInterfaces.GetValueOrDefault("droidBridge") ?? throw new InvalidOperationException("No member-area page is shown");

Settle();
while (true)
{
    Console.Write("> ");
    var line = Console.ReadLine();
    if (line == null) break;
    // The line splits into at most three words, so "type 2 hello world" gives "type", "2" and
    // "hello world"; Rest() on "tap Sign In" gives "Sign In".
    var words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    string Arg(int i) => words.Length > i ? words[i] : null;
    string Rest() => line.Trim().Substring(words[0].Length).Trim();
    try
    {
        switch (words[0])
        {
            case "quit": goto done;
            case "type": screen.Type(Arg(1), line.Trim().Split(' ', 3).ElementAtOrDefault(2) ?? ""); break;
            case "tap": screen.Tap(Rest()); break;
            case "check": screen.Check(Arg(1)); break;
            case "back": screen.Back(); break;
            case "answer": activity.Answer(Rest()); break;
            case "cancel": activity.Answer(null); break;
            // Links are numbered from 1 here, so "link 1" follows the first one.
            case "link": screen.Web.FollowLink(screen.Links()[int.Parse(Arg(1)) - 1]); break;
            case "bridge":
                var bridge = Bridge();
                // Finds the single public method whose Export name matches. Single throws when
                // none or several match, and the catch reports that.
                bridge.GetType().GetMethods().Single(m => m.GetCustomAttribute<ExportAttribute>()?.Name == Arg(1)).Invoke(bridge, null);
                break;
            case "choose":
                MainThread.Invoke(() => Console.WriteLine("[page] file chooser shown: " + screen.Web.WebChromeClient.OnShowFileChooser(screen.Web, new PrintingCallback(), null)));
                break;
            case "camera":
                var request = new PermissionRequest(Android.Net.Uri.Parse(screen.Web.Url), "android.webkit.resource.VIDEO_CAPTURE");
                MainThread.Invoke(() => screen.Web.WebChromeClient.OnPermissionRequest(request));
                // Gives the page's permission handler up to 2000 ms to grant or deny before the
                // answer is printed.
                MainThread.WaitFor(() => request.Granted != null || request.Denied, 2000);
                Console.WriteLine("[page] camera " + (request.Granted != null ? "granted" : "denied"));
                break;
            case "result":
                // "result camera" sends Ok with no data, so MainActivity hands back
                // CapturedImageURI. "result cancel" sends Canceled, which hands back null.
                var data = Arg(1) == "file" ? new Intent(null, Android.Net.Uri.Parse(Arg(2))) : null;
                activity.SendActivityResult(MainActivity.FILECHOOSER_RESULTCODE, Arg(1) == "cancel" ? Result.Canceled : Result.Ok, data);
                break;
            case "token": push.OnNewToken(Arg(1)); break;
            case "push":
                var parts = Rest().Split('|', 2);
                // "push Hi | Welcome" gives title "Hi" and message "Welcome"; without a bar the
                // message is null.
                push.OnMessageReceived(new RemoteMessage(new Dictionary<string, string> { ["title"] = parts[0].Trim(), ["message"] = parts.ElementAtOrDefault(1)?.Trim() }));
                break;
            case "open": NotificationManager.Posted[int.Parse(Arg(1))].ContentIntent.Send(); break;
            case "sleep": activity.Pause(); break;
            case "resume":
                // A link argument becomes a VIEW intent, the kind SetRedirectPath accepts when it
                // starts with BaseUrl.
                if (Arg(1) != null) activity.Deliver(new Intent(Intent.ActionView, Android.Net.Uri.Parse(Arg(1))));
                else activity.Resume();
                break;
            case "offline": Connectivity.NetworkAccess = NetworkAccess.None; break;
            case "online": Connectivity.NetworkAccess = NetworkAccess.Internet; break;
            case "noplay": Android.Gms.Common.GoogleApiAvailability.Availability = Android.Gms.Common.ConnectionResult.ServiceMissing; break;
            default:
                Console.WriteLine(string.Join("\n", "commands:",
                    "  type N TEXT      type into entry N          tap N|TEXT     tap a button",
                    "  check N          tick or untick box N       back           the back button",
                    "  answer TEXT      answer the prompt          cancel         cancel the prompt",
                    "  link N           follow link N on the web page",
                    "  bridge NAME      the page's script calls droidBridge.NAME (logout, locateMember, switchClub, setMaxBrightness, resetBrightness)",
                    "  choose           the page opens its file chooser",
                    "  result file URI | result camera | result cancel   the chooser hands back a file, the camera's image, or nothing",
                    "  camera           the page asks for the camera",
                    "  token TOKEN      Firebase hands over a new push token",
                    "  push TITLE | MESSAGE   a push message arrives   open N   tap notification N",
                    "  sleep | resume [LINK] | offline | online | noplay (no Play services) | quit"));
                break;
        }
    }
    catch (Exception e)
    {
        // Reflection wraps the bridge method's exception in another exception, so the inner
        // message is the useful one.
        Console.WriteLine("! " + (e.InnerException ?? e).Message);
    }
    Settle();
}
// Reached by quit or by the end of input. The server is disposed only when this program started
// it.
done:
if (server != null) await server.DisposeAsync();

/// <summary>
/// Prints the array of URIs the chooser returns, or "nothing" when it returns null because it was
/// cancelled.
/// </summary>
class PrintingCallback : Java.Lang.Object, IValueCallback
{
    public void OnReceiveValue(Java.Lang.Object value) =>
        Console.WriteLine("[page] file chooser answered: " + (value is Java.Lang.JavaArray files ? string.Join(", ", files.Items.Cast<object>()) : "nothing"));
}
