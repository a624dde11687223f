// Part of the Android stand-in: a small touch-screen helper for the launcher and the tests. It
// lists what the page on top shows, types into entries, taps buttons, ticks check boxes and
// presses back, all on the main thread. It shows each button's colours and the window's brightness
// while the window overrides it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace StandIn
{
    public class Screen
    {
        readonly FormsAppCompatActivity activity;
        public Screen(FormsAppCompatActivity activity) { this.activity = activity; }

        public Page Page => MainThread.Invoke(() => activity.TopPage);

        /// <summary>The visible views of the page on top, in the order they are laid out.</summary>
        public List<View> Views => MainThread.Invoke(() => Visible(activity.TopPage).ToList());

        /// <summary>The entries, buttons and check boxes, numbered from 1 as Render shows them.</summary>
        public List<View> Controls => Views.Where(v => v is Entry || v is Button || v is CheckBox).ToList();

        /// <summary>The member-area web view's native control on the page on top, if any.</summary>
        public Android.Webkit.WebView Web => MainThread.Invoke(() =>
            activity.Renderers.FirstOrDefault(r => r.Element != null && Visible(activity.TopPage).Contains(r.Element))?.Control);

        static IEnumerable<View> Visible(Element element)
        {
            if (element is VisualElement visual && !visual.IsVisible) yield break;
            if (element is View view) yield return view;
            if (element is WebView) yield break;
            foreach (var child in ((IElementController)element).LogicalChildren)
                foreach (var descendant in Visible(child)) yield return descendant;
        }

        public string Render() => MainThread.Invoke(() =>
        {
            var page = activity.TopPage;
            var text = new StringBuilder($"== {page?.Title} ({page?.GetType().Name}) ==\n");
            var number = 0;
            foreach (var view in Visible(page))
            {
                switch (view)
                {
                    case Label label when !string.IsNullOrEmpty(label.Text): text.AppendLine("    " + label.Text); break;
                    case Image image: text.AppendLine($"    (image {(image.Source as FileImageSource)?.File ?? image.Source?.ToString()})"); break;
                    case Entry entry: text.AppendLine($"[{++number}] {entry.Placeholder}: {(entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text)}_"); break;
                    case Button button: text.AppendLine($"[{++number}] <{button.Text}> ({Hex(button.TextColor)} on {Hex(button.BackgroundColor)})"); break;
                    case CheckBox box: text.AppendLine($"[{++number}] [{(box.IsChecked ? "x" : " ")}]"); break;
                    case WebView _: AppendWeb(text); break;
                }
            }
            if (activity.Prompt != null) text.AppendLine($"?? {activity.Prompt.Title}: {activity.Prompt.Message}");
            var window = activity.Window.Attributes;
            var keptOn = window.Flags.HasFlag(Android.Views.WindowManagerFlags.KeepScreenOn);
            if (window.ScreenBrightness >= 0 || keptOn)
                text.AppendLine(string.Format(CultureInfo.InvariantCulture, "    (screen brightness {0}, {1})",
                    window.ScreenBrightness < 0 ? "as the system's" : window.ScreenBrightness.ToString("0.00", CultureInfo.InvariantCulture), keptOn ? "kept on" : "not kept on"));
            return text.ToString();
        });

        /// <summary>A colour as #RRGGBB, with the alpha first when it isn't opaque.</summary>
        static string Hex(Color color) => color.IsDefault ? "default"
            : "#" + (color.A < 1 ? Byte(color.A) : "") + Byte(color.R) + Byte(color.G) + Byte(color.B);

        static string Byte(double value) => ((int)Math.Round(value * 255)).ToString("X2");

        void AppendWeb(StringBuilder text)
        {
            var web = Web;
            text.AppendLine($"    web view: {web?.Url ?? "(loading)"}");
            var html = Regex.Replace(web?.Html ?? "", "<(script|style|title)[^>]*>.*?</\\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            foreach (var line in Regex.Replace(html, "<[^>]+>", "\n").Split('\n').Select(l => WebUtility.HtmlDecode(l).Trim()).Where(l => l.Length > 0))
                text.AppendLine("    | " + line);
            var links = Links();
            for (var i = 0; i < links.Count; i++) text.AppendLine($"    (link {i + 1}) {links[i]}");
        }

        /// <summary>The addresses of the links on the web page shown.</summary>
        public List<string> Links() =>
            Regex.Matches(Web?.Html ?? "", "<a[^>]*href=\"([^\"]*)\"", RegexOptions.IgnoreCase).Select(m => WebUtility.HtmlDecode(m.Groups[1].Value)).ToList();

        public bool Shows(string text) => Render().Contains(text);

        public bool WaitFor(string text, int milliseconds = 10000) => MainThread.WaitFor(() => Shows(text), milliseconds);

        /// <summary>A control by its number, or the first whose text or placeholder matches.</summary>
        public View Find(string which)
        {
            var controls = Controls;
            if (int.TryParse(which, out var number)) return controls.ElementAtOrDefault(number - 1);
            return controls.FirstOrDefault(v => v is Button b && b.Text == which || v is Entry e && e.Placeholder == which);
        }

        public void Type(string which, string text) => MainThread.Invoke(() => ((Entry)Find(which)).Text = text);

        public void Tap(string which) => MainThread.Invoke(() =>
        {
            if (Find(which) is Button button && button.IsEnabled) ((IButtonController)button).SendClicked();
            else throw new ArgumentException("No button " + which);
        });

        public void Check(string which) => MainThread.Invoke(() => { var box = (CheckBox)Find(which); box.IsChecked = !box.IsChecked; });

        public void Back() => MainThread.Invoke(() => activity.OnBackPressed());
    }
}
