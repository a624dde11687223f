// Stand-in for the Android platform types the Droid code and MainActivity call: plain, but each
// does its job on this machine (intents are recorded, settings and window attributes are held,
// notifications are kept, files live under a folder of the machine's temp directory).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Android.OS
{
    /// <summary>
    /// Imitates the Android platform types the app uses, holding settings, window attributes and
    /// started intents in memory and keeping app files under a folder of the machine's temp
    /// directory.
    /// </summary>
    public class Bundle { }

    public enum BuildVersionCodes { Lollipop = 21, O = 26, Tiramisu = 33 }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// Fixed at API level 33; on Android this reports the running device's level.
            /// </summary>
            public static BuildVersionCodes SdkInt { get; } = BuildVersionCodes.Tiramisu;
        }
    }

    public static class Environment
    {
        public const string DirectoryPictures = "Pictures";
    }
}

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        public static void UpdateIdValues() { }
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        readonly System.Uri uri;
        Uri(System.Uri uri) { this.uri = uri; }

        /// <summary>
        /// A relative or malformed string throws UriFormatException here, whereas Android's
        /// Uri.parse does not validate its input.
        /// </summary>
        public static Uri Parse(string uriString) => new Uri(new System.Uri(uriString, UriKind.Absolute));
        public string Host => uri.Host;
        public override string ToString() => uri.OriginalString;
    }
}

namespace Android.Provider
{
    using Android.Content;

    public static class Settings
    {
        /// <summary>The phone's system settings: the screen brightness, at 128 of 255.</summary>
        public static class System
        {
            public const string ScreenBrightness = "screen_brightness";
            static readonly Dictionary<string, int> values = new Dictionary<string, int> { { ScreenBrightness, 128 } };

            /// <summary>
            /// A missing setting throws ArgumentException here, where Android throws
            /// Settings.SettingNotFoundException.
            /// </summary>
            public static int GetInt(ContentResolver resolver, string name)
            {
                lock (values)
                    return values.TryGetValue(name, out var value) ? value : throw new ArgumentException("Setting not found: " + name);
            }
        }

        public static class Secure
        {
            public const string AndroidId = "android_id";
            static readonly Dictionary<string, string> values = new Dictionary<string, string> { { AndroidId, Guid.NewGuid().ToString("N").Substring(0, 16) } };

            public static string GetString(ContentResolver resolver, string name) { lock (values) return values.TryGetValue(name, out var value) ? value : null; }
            /// <summary>
            /// Any write succeeds here, whereas Android refuses secure-setting writes from ordinary
            /// apps with a SecurityException.
            /// </summary>
            public static void PutString(ContentResolver resolver, string name, string value) { lock (values) values[name] = value; }
        }
    }

    public static class MediaStore
    {
        public const string ActionImageCapture = "android.media.action.IMAGE_CAPTURE";
        public const string ExtraOutput = "output";
    }

    public static class Telephony { }
}

namespace Android.Content
{
    [Flags]
    public enum ActivityFlags { GrantReadUriPermission = 1 }

    public class ContentResolver { }

    public class Intent : Java.Lang.Object
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionSendto = "android.intent.action.SENDTO";
        public const string ActionGetContent = "android.intent.action.GET_CONTENT";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string CategoryOpenable = "android.intent.category.OPENABLE";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
        public const string ExtraTitle = "android.intent.extra.TITLE";
        public const string ExtraIntent = "android.intent.extra.INTENT";
        public const string ExtraInitialIntents = "android.intent.extra.INITIAL_INTENTS";

        public Intent(string action, Android.Net.Uri data = null) { Action = action; Data = data; }
        public Intent(Context context, System.Type type) { Component = type; }

        public string Action { get; set; }
        public Android.Net.Uri Data { get; set; }
        public System.Type Component { get; }
        public string Type { get; private set; }
        public List<string> Categories { get; } = new List<string>();
        public Dictionary<string, object> Extras { get; } = new Dictionary<string, object>();

        public Intent SetType(string type) { Type = type; return this; }
        public Intent AddCategory(string category) { Categories.Add(category); return this; }
        public Intent PutExtra(string name, object value) { Extras[name] = value; return this; }

        public static Intent CreateChooser(Intent target, string title) =>
            new Intent(ActionChooser).PutExtra(ExtraIntent, target).PutExtra(ExtraTitle, title);
    }

    /// <summary>The app's side of the phone: package name, files, settings and the activities it starts.</summary>
    public abstract class Context : Java.Lang.Object
    {
        /// <summary>Every intent started from the app, oldest first.</summary>
        public static List<Intent> StartedIntents { get; } = new List<Intent>();

        public virtual Context ApplicationContext => Android.App.Application.Context;
        public string PackageName => Manifest.Package;
        public ContentResolver ContentResolver { get; } = new ContentResolver();

        /// <summary>Where this app's files live: a folder of the machine's temp directory.</summary>
        public static string FilesRoot { get; set; } = Path.Combine(Path.GetTempPath(), "taldebex-phone");

        public Java.IO.File GetExternalFilesDir(string type) =>
            new Java.IO.File(Path.Combine(FilesRoot, "Android", "data", PackageName, "files", type ?? ""));

        /// <summary>
        /// Only records and prints the intent, passing it on when the current activity is of the
        /// named type; unlike Android, it launches nothing.
        /// </summary>
        public virtual void StartActivity(Intent intent)
        {
            lock (StartedIntents) StartedIntents.Add(intent);
            Console.WriteLine("[phone] started " + (intent.Component?.Name ?? intent.Action) + (intent.Data != null ? " " + intent.Data : ""));
            if (intent.Component != null && Android.App.Activity.Current?.GetType() == intent.Component)
            {
                Android.App.Activity.Current.Deliver(intent);
            }
        }

        /// <summary>
        /// Ignores its arguments and grants nothing, unlike Android.
        /// </summary>
        public void GrantUriPermission(string toPackage, Android.Net.Uri uri, ActivityFlags flags) { }

        /// <summary>
        /// Returns null for every service except notifications, whereas Android returns its system
        /// services.
        /// </summary>
        public Java.Lang.Object GetSystemService(string name) =>
            name == Android.App.Application.NotificationService ? Android.App.NotificationManager.Instance : null;
    }

    /// <summary>Reads the app's AndroidManifest.xml and provider paths, copied beside the program.</summary>
    static class Manifest
    {
        static readonly XNamespace android = "http://schemas.android.com/apk/res/android";
        static XDocument document;
        static XDocument Document => document ?? (document = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml")));

        public static string Package => (string)Document.Root.Attribute("package");

        /// <summary>The paths a FileProvider with that authority shares, as (name, folder under the external files root).</summary>
        public static IEnumerable<(string name, string path)> ProviderPaths(string authority)
        {
            var provider = Document.Descendants("provider").FirstOrDefault(p => (string)p.Attribute(android + "authorities") == authority)
                ?? throw new ArgumentException("Couldn't find meta-data for provider with authority " + authority);
            var resource = ((string)provider.Element("meta-data").Attribute(android + "resource")).TrimStart('@');
            var paths = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Resources", resource + ".xml"));
            return paths.Root.Elements("external-files-path").Select(e => ((string)e.Attribute("name"), (string)e.Attribute("path")));
        }
    }

    namespace PM
    {
        public class PackageManager { }
        public enum LaunchMode { SingleTop = 1 }
    }
}

namespace Android.Views
{
    [Flags]
    public enum WindowManagerFlags { KeepScreenOn = 0x80 }

    public class WindowManagerLayoutParams
    {
        public WindowManagerFlags Flags { get; set; }
        /// <summary>-1 follows the system brightness; 0 to 1 overrides it.</summary>
        public float ScreenBrightness { get; set; } = -1;

        public int CopyFrom(WindowManagerLayoutParams other)
        {
            Flags = other.Flags;
            ScreenBrightness = other.ScreenBrightness;
            return 0;
        }
    }

    public class Window
    {
        WindowManagerLayoutParams attributes = new WindowManagerLayoutParams();

        public WindowManagerLayoutParams Attributes
        {
            get => attributes;
            set { attributes = new WindowManagerLayoutParams(); attributes.CopyFrom(value); }
        }

        public void AddFlags(WindowManagerFlags flags) => attributes.Flags |= flags;
        public void ClearFlags(WindowManagerFlags flags) => attributes.Flags &= ~flags;
    }
}
