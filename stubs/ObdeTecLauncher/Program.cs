// Stands in for Android's launcher and screen: starts the app's MainLauncher activity, prints the page on screen as text and takes typed commands.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Stopwatch = System.Diagnostics.Stopwatch;
using System.IO;
using System.Net;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using WelretraCommon;
using WelretraCommon.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using ZXing.Net.Mobile.Forms;
using Application = Xamarin.Forms.Application;

static class Program
{
    static readonly TextWriter Screen = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
    static readonly List<AlertArguments> Alerts = new List<AlertArguments>();
    static readonly List<ActionSheetArguments> Sheets = new List<ActionSheetArguments>();
    static readonly Dictionary<(ItemsView, object), View> Rows = new Dictionary<(ItemsView, object), View>();
    static List<(string Text, Element Element, Action Tap)> _targets;
    static List<View> _inputs;
    static List<Element> _onScreen;
    static Activity _activity;
    static Assembly _app;
    static string _server;
    static ZXingScannerView _scanner;
    static SignaturePad.Forms.SignaturePadView _pad;
    static int _checks;
    static Stopwatch _wait;
    static List<ScrollView> _scrolls = new List<ScrollView>();
    static StringBuilder _text;
    static int _toasts, _requests;
    static string NetworkOff => Path.Combine(Android.Content.Context.AppDataDir, "network-off");

    /// <summary>The app's files go where the app puts them (its external files folder), so the host can write the app's own settings.</summary>
    class AppFiles : CommonDelegate
    {
        public override string FilePath(string dir = null, string fileName = null) =>
            Path.Combine(Android.App.Application.Context.GetExternalFilesDir(dir).AbsolutePath, fileName ?? "");
    }

    static int Main(string[] args)
    {
        Console.SetOut(Console.Error);
        string Arg(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
        if (Arg("--data") is string data) Android.Content.Context.AppDataDir = Path.GetFullPath(data);
        if (Arg("--server") is string server)
        {
            _server = server;
            D.Delegate = new AppFiles();
            WelretraCommon.Essentials.Cache.SetPropertie("ApiServerUrl", server);
        }
        var commands = new BlockingCollection<string>();
        Task.Run(() => { string l; while ((l = Console.In.ReadLine()) != null) commands.Add(l.Trim()); commands.Add("quit"); });

        Looper.PrepareMainLooper();
        MessagingCenter.Subscribe<Page, AlertArguments>(Screen, Page.AlertSignalName, (p, a) => Alerts.Add(a));
        MessagingCenter.Subscribe<Page, ActionSheetArguments>(Screen, Page.ActionSheetSignalName, (p, a) => Sheets.Add(a));
        // The device's network stays as the user last switched it (kept beside the app's files, as the phone keeps it).
        if (File.Exists(NetworkOff)) Xamarin.Essentials.Connectivity.HostSwitch(false);
        var app = _app = Assembly.Load("ObdeTecDroid");
        // Exactly one activity type must carry MainLauncher = true, or Single throws and the host
        // stops; an Android app may declare several launcher activities.
        _activity = Instrumentation.Launch(app.GetTypes().Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true));

        string shown = null, command = null;
        Stopwatch since = Stopwatch.StartNew(), still = Stopwatch.StartNew();
        while (true)
        {
            // Posted work runs only in these pumps, which stop once nothing is posted for 100 ms,
            // so work posted while a command runs waits for the next pump; Android's main looper
            // runs work as soon as it is posted.
            Looper.MainLooper.Pump(TimeSpan.FromMilliseconds(100));
            PrintToasts();
            Render();
            if (_text.ToString() != shown) { Screen.Write(shown = _text.ToString()); still.Restart(); }
            if (command == null && commands.TryTake(out command)) since.Restart();
            if (command == null) continue;
            if (command == "quit") { if (still.Elapsed > TimeSpan.FromSeconds(1.5)) return 0; continue; }
            string error = Run(command, _activity);
            if (error == null || since.Elapsed > TimeSpan.FromSeconds(15))
            {
                if (error != null) Screen.WriteLine("?? " + error + ": " + command);
                if (command == "show") shown = null;
                command = null;
            }
        }
    }

    /// <summary>Runs one command; returns why it cannot run yet (it is tried again for 15 seconds).</summary>
    static string Run(string command, Activity activity)
    {
        var parts = command.Split(' ', 2);
        string arg = parts.Length > 1 ? parts[1] : "";
        switch (parts[0])
        {
            case "show": case "": return null;
            case "native": foreach (var e in _onScreen) Native(e); return null;
            case "position":
                var at = arg.Split(' ', ',');
                Plugin.Geolocator.CrossGeolocator.SetPosition(double.Parse(at[0], System.Globalization.CultureInfo.InvariantCulture), double.Parse(at[1], System.Globalization.CultureInfo.InvariantCulture));
                return null;
            case "js":
                // The page on screen's script calls an object the app added to its web view: js NAME.METHOD(ARGS), ARGS as in JavaScript.
                var call = System.Text.RegularExpressions.Regex.Match(arg, @"^(\w+)\.(\w+)\((.*)\)$");
                var web = _onScreen.Select(x => x is VisualElement ve ? (Xamarin.Forms.Platform.Android.Platform.GetRenderer(ve)?.GetType().GetProperty("Control")?.GetValue(Xamarin.Forms.Platform.Android.Platform.GetRenderer(ve)) as Android.Webkit.WebView) : null).FirstOrDefault(w => w != null);
                if (web == null || !call.Success || !web.JavascriptInterfaces.TryGetValue(call.Groups[1].Value, out var bridge)) return "no such script object on screen";
                var method = bridge.GetType().GetMethods().FirstOrDefault(x => x.Name == call.Groups[2].Value && x.GetCustomAttribute<Android.Webkit.JavascriptInterfaceAttribute>() != null);
                var args = System.Text.Json.Nodes.JsonNode.Parse("[" + call.Groups[3].Value + "]").AsArray();
                if (method == null || method.GetParameters().Length != args.Count) return "no such method";
                // Only bool and string parameters are filled: a bool parameter takes the JSON
                // boolean and any other takes the argument read as a JSON string, while Android's
                // bridge also converts JavaScript numbers for numeric parameters.
                var result = method.Invoke(bridge, method.GetParameters().Select((p, i) => p.ParameterType == typeof(bool) ? (object)(bool)args[i] : args[i]?.GetValue<string>()).ToArray());
                Screen.WriteLine($"(js) {call.Groups[1].Value}.{call.Groups[2].Value} returned {result ?? "null"}");
                return null;
            case "push":
                // A message sent to this device (FCM's form: {"notification":{"title","body"},"data":{...}}) reaches the app;
                // without one, the messages the server sent to this device's token.
                var sent = arg != "" ? new[] { System.Text.Json.Nodes.JsonNode.Parse(arg) } : System.Text.Json.Nodes.JsonNode.Parse(new System.Net.Http.HttpClient()
                    .GetStringAsync(_server.TrimEnd('/') + "/fcm/receive?token=" + Firebase.Messaging.FirebaseMessagingService.Token).Result)["result"].AsArray().ToArray();
                if (sent.Length == 0) return "nothing sent to this device";
                foreach (var m in sent)
                    Firebase.Messaging.FirebaseMessagingService.Deliver(_app, new Firebase.Messaging.RemoteMessage(
                        m["data"]?.AsObject().ToDictionary(p => p.Key, p => p.Value?.ToString()), (string)m["notification"]?["title"], (string)m["notification"]?["body"]));
                return null;
            case "back": activity.OnBackPressed(); return null;
            // The user switches the device's network off or on.
            case "network":
                if (arg != "on" && arg != "off") return "say network on or network off";
                if (arg == "off") { Directory.CreateDirectory(Android.Content.Context.AppDataDir); File.WriteAllText(NetworkOff, ""); } else File.Delete(NetworkOff);
                Xamarin.Essentials.Connectivity.HostSwitch(arg == "on");
                return null;
            // The device's time zone is set (as in Android's settings), so its clock reads another local time: zone Etc/GMT-14.
            case "zone":
                System.Environment.SetEnvironmentVariable("TZ", arg);
                TimeZoneInfo.ClearCachedData();
                return null;
            // How big the text on screen is drawn: size TEXT.
            case "size":
                var sized = _targets.Select(t => t.Element).FirstOrDefault(x => (x as Label)?.Text?.Contains(arg) == true || (x as Button)?.Text?.Contains(arg) == true);
                if (sized == null) return "no such text";
                Screen.WriteLine($"(size) {arg} {(sized is Label sl ? sl.FontSize : ((Button)sized).FontSize)}");
                return null;
            // The user waits MS milliseconds (under 15 s) before the next command, while the app runs on.
            case "wait":
                _wait ??= Stopwatch.StartNew();
                if (_wait.Elapsed < TimeSpan.FromMilliseconds(double.Parse(arg))) return "waiting";
                _wait = null;
                return null;
            // The user swipes the lists on screen to their end, as Android's scroll reports it.
            case "scroll":
                // Every vertical scroll view on screen jumps to its end in one step, with no
                // positions in between; an Android swipe moves one view and reports positions as
                // it goes.
                foreach (var sv in _scrolls) ((IScrollViewController)sv).SetScrolledPosition(sv.ScrollX, Math.Max(0, sv.ContentSize.Height - sv.Height));
                // A list view swiped to its end shows its last row, which is within its threshold, so it asks for more as Android's does.
                foreach (var list in _onScreen.OfType<StructuredItemsView>().Where(l => l.RemainingItemsThreshold >= 0 && (l.ItemsLayout as ItemsLayout)?.Orientation == ItemsLayoutOrientation.Vertical)) list.SendRemainingItemsThresholdReached();
                return null;
            case "file":
                var path = Path.GetFullPath(arg);
                Xamarin.Essentials.HostHooks.Pick = what => Picked(path);
                Plugin.Media.CrossMedia.HostPick = what => Picked(path);
                return null;
            case "date":
                if (!(_inputs.OfType<DatePicker>().FirstOrDefault() is DatePicker date)) return "no date picker on screen";
                date.Date = DateTime.Parse(arg);
                return null;
            case "scan":
                if (_scanner == null) return "no scanner on screen";
                _scanner.ScanImage(File.ReadAllBytes(arg));
                return null;
            case "draw":
                // A stroke on the signature pad on screen, through the points "x,y x,y ...".
                if (_pad == null) return "no signature pad on screen";
                _pad.Strokes.Add(arg.Split(' ').Select(p => p.Split(',')).Select(p => new Point(double.Parse(p[0]), double.Parse(p[1]))).ToArray());
                return null;
            case "type":
                var eq = arg.IndexOf('=');
                var sp = arg.IndexOf(' ');
                View input;
                string text;
                if (sp > 0 && int.TryParse(arg.Substring(0, sp), out int n)) { input = _inputs.ElementAtOrDefault(n - 1); text = arg.Substring(sp + 1); }
                else if (eq > 0) { input = _inputs.FirstOrDefault(e => (e as InputView)?.Placeholder == arg.Substring(0, eq)) ?? _inputs.FirstOrDefault(e => (e as InputView)?.Placeholder?.Contains(arg.Substring(0, eq)) == true); text = arg.Substring(eq + 1); }
                else return "say type N TEXT or type PLACEHOLDER=TEXT";
                if (input == null) return "no such entry";
                // A date or time picker takes the value its dialog would set.
                if (input is DatePicker dp) dp.Date = DateTime.Parse(text);
                else if (input is TimePicker tp) tp.Time = TimeSpan.Parse(text);
                else ((InputView)input).Text = text;
                return null;
            case "tap":
                foreach (var a in Alerts.ToList())
                    if (a.Accept?.Contains(arg) == true || a.Cancel?.Contains(arg) == true) { Alerts.Remove(a); a.SetResult(a.Accept?.Contains(arg) == true); return null; }
                foreach (var s in Sheets.ToList())
                {
                    var b = s.Buttons.Concat(new[] { s.Destruction, s.Cancel }).FirstOrDefault(x => x?.Contains(arg) == true);
                    if (b != null) { Sheets.Remove(s); s.SetResult(b); return null; }
                }
                var hits = _targets.Where(t => t.Text?.Contains(arg) == true).OrderBy(t => t.Text.Trim() == arg ? 0 : 1);
                var tap = hits.Select(t => t.Tap ?? TapOf(t.Element)).FirstOrDefault(x => x != null);
                if (tap == null) return "nothing to tap";
                tap();
                return null;
            default: return "unknown command";
        }
    }

    static Task<string[]> Picked(string path)
    {
        Xamarin.Essentials.HostHooks.Pick = null;
        Plugin.Media.CrossMedia.HostPick = null;
        return Task.FromResult(new[] { path });
    }

    /// <summary>What tapping the element does: its own or the nearest enclosing button, tap gesture or list row.</summary>
    static Action TapOf(Element element)
    {
        // For an entry, focus is set false then true, so Unfocused and Focused fire even when it
        // already has focus; on Android a touch on a focused field raises no new focus change.
        for (var e = element; e != null && !(e is Page); e = e.Parent)
        {
            // A tap on an entry focuses it, as Android does.
            if (e is InputView iv) return () => { iv.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, false); iv.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, true); };
            if (e is Button b) return b.SendClicked;
            if (e is ImageButton ib) return ib.SendClicked;
            if (e is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is TapGestureRecognizer g) return () => g.SendTapped(v);
            // The row's item is selected whatever the view's SelectionMode; on Android a tap
            // selects nothing when SelectionMode is None.
            foreach (var row in Rows)
                if (row.Value == e && row.Key.Item1 is SelectableItemsView s) return () => s.SelectedItem = row.Key.Item2;
        }
        return null;
    }

    static readonly Dictionary<Android.Webkit.WebView, int> Evaluated = new Dictionary<Android.Webkit.WebView, int>();

    static int _intents;

    static void PrintToasts()
    {
        lock (Instrumentation.Started)
            for (; _intents < Instrumentation.Started.Count; _intents++)
                // The home screen shows the app icon's badge count that the app broadcasts; other intents show as asked.
                Screen.WriteLine(Instrumentation.Started[_intents].Action == "android.intent.action.BADGE_COUNT_UPDATE"
                    ? "(badge) " + Instrumentation.Started[_intents].GetIntExtra("badge_count", 0)
                    : $"(intent) {Instrumentation.Started[_intents].Action} {Instrumentation.Started[_intents].Data}");
        foreach (var r in _onScreen?.OfType<VisualElement>().Select(Xamarin.Forms.Platform.Android.Platform.GetRenderer).Where(r => r != null) ?? Enumerable.Empty<Xamarin.Forms.Platform.Android.IVisualElementRenderer>())
            if (r.GetType().GetProperty("Control")?.GetValue(r) is Android.Webkit.WebView w)
                for (Evaluated.TryGetValue(w, out var n); n < w.Evaluated.Count; Evaluated[w] = ++n)
                    Screen.WriteLine("(js) " + w.Evaluated[n]);
        lock (Android.Widget.Toast.Shown)
            for (; _toasts < Android.Widget.Toast.Shown.Count; _toasts++)
                Screen.WriteLine("(toast) " + (Android.Widget.Toast.Shown[_toasts].View as Android.Widget.TextView)?.Text);
        // What the app asked the device to do (open a page, share, dial, copy).
        for (; _requests < Xamarin.Essentials.HostHooks.Requests.Count; _requests++)
            Screen.WriteLine("(device) " + Xamarin.Essentials.HostHooks.Requests[_requests]);
    }

    static void Render()
    {
        _text = new StringBuilder();
        _targets = new List<(string, Element, Action)>();
        _inputs = new List<View>();
        _onScreen = new List<Element>();
        _scanner = null;
        _pad = null;
        _checks = 0;
        _scrolls = new List<ScrollView>();
        var main = Application.Current?.MainPage;
        var modals = main?.Navigation.ModalStack;
        var page = modals?.Count > 0 ? modals.Last() : main;
        _text.AppendLine("----");
        var bar = (Android.App.NotificationManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.NotificationService);
        foreach (var n in bar.Posted.ToList())
            Target($"(notification {n.Value.ChannelId}) {n.Value.Title}: {n.Value.Text}", () =>
            {
                if (n.Value.AutoCancel) bar.Posted.Remove(n.Key);
                if (n.Value.ContentIntent != null) _activity = Instrumentation.StartActivity(_activity, n.Value.ContentIntent.Intent);
            });
        while (true)
        {
            if (page != null) _onScreen.Add(page);
            if (page is FlyoutPage f)
            {
                Target("[≡ menu]", () => f.IsPresented = !f.IsPresented);
                page = f.IsPresented ? f.Flyout : f.Detail;
            }
            else if (page is TabbedPage tp)
            {
                foreach (var child in tp.Children) Target(child == tp.CurrentPage ? $"[tab: {child.Title}]*" : $"[tab: {child.Title}]", () => tp.CurrentPage = child);
                page = tp.CurrentPage;
            }
            else if (page is IPageContainer<Page> c && c.CurrentPage != null) page = c.CurrentPage;
            else break;
        }
        if (page == null) return;
        if (!string.IsNullOrEmpty(page.Title)) Line($"== {page.Title} ==");
        if (NavigationPage.GetTitleView(page) is View title) Walk(title);
        foreach (var item in page.ToolbarItems) Target($"[tool: {item.Text}]", ((IMenuItemController)item).Activate);
        foreach (var child in ((IElementController)page).LogicalChildren) Walk(child);
        foreach (var a in Alerts) Dialog(new[] { a.Title, a.Message }, new[] { a.Accept, a.Cancel });
        foreach (var s in Sheets) Dialog(new[] { s.Title }, s.Buttons.Concat(new[] { s.Destruction, s.Cancel }));
    }

    static void Line(string text) => _text.AppendLine(text);
    static void Dialog(IEnumerable<string> texts, IEnumerable<string> buttons) =>
        Line("!! " + string.Join(" ", texts.Where(x => !string.IsNullOrEmpty(x)).Concat(buttons.Where(x => x != null).Select(x => $"[{x}]"))));
    static void Target(string text, Action tap) { Line(text); _targets.Add((text, null, tap)); }

    /// <summary>Prints the renderer Android made for the element and what it set on its native view.</summary>
    static void Native(Element e)
    {
        if (!(e is VisualElement v) || !(Xamarin.Forms.Platform.Android.Platform.GetRenderer(v) is object r)) return;
        var control = r.GetType().GetProperty("Control")?.GetValue(r) as Android.Views.View;
        string Argb(int c) => "#" + c.ToString("X8");
        string bg = control?.Background switch
        {
            Android.Graphics.Drawables.GradientDrawable g => $" background {Argb(g.Color)} corner {g.CornerRadius} stroke {g.StrokeWidth} {Argb(g.StrokeColor)}",
            Android.Graphics.Drawables.ColorDrawable c => $" background {Argb(c.Color)}",
            _ => "",
        };
        var pad = control != null && control.Padding.Any(x => x != 0) ? " padding " + string.Join(",", control.Padding) : "";
        var image = control is Android.Widget.ImageView iv ? " drawable " + (iv.Drawable == null ? "none" : iv.Drawable.ResourceId + (iv.Drawable.Tint is int t ? " tint " + Argb(t) : "")) : "";
        Screen.WriteLine($"(native) {r.GetType().Name} of {e.GetType().Name}{(control == null ? "" : " " + control.GetType().Name)}{bg}{pad}{image}");
    }

    /// <summary>An image as shown: its file, its address, or "image" for a picture made from bytes.</summary>
    static string Shown(ImageSource s) => s is StreamImageSource ? "image" : (s as FileImageSource)?.File ?? (s as UriImageSource)?.Uri?.ToString();

    static void Walk(Element e)
    {
        if (e is VisualElement v && !v.IsVisible) return;
        _onScreen.Add(e);
        if (e is ScrollView scroll && scroll.Orientation != ScrollOrientation.Horizontal) _scrolls.Add(scroll);
        string text = null;
        switch (e)
        {
            case Label l: text = l.FormattedText?.ToString() ?? l.Text; break;
            case Button b: text = b.Text; if (!string.IsNullOrEmpty(text)) Line($"[ {text} ]"); break;
            case ImageButton ib: text = Shown(ib.Source); if (text != null) Line($"[ {text} ]"); break;
            case Image im when TapOf(im) != null: text = Shown(im.Source); if (text != null) Line($"[ {text} ]"); break;
            // An icon is a button when it or its holder takes taps.
            case ObdeTec.Controls.CustomImage ci when new[] { ci, ci.Parent as View }.Any(x => x?.GestureRecognizers.OfType<TapGestureRecognizer>().Any() == true): text = ci.GetValue(ObdeTec.Controls.CustomImage.SourceProperty)?.ToString(); if (text != null) Line($"[ {text} ]"); break;
            case Switch sw: Target($"[switch {(sw.IsToggled ? "on" : "off")}]", () => sw.IsToggled = !sw.IsToggled); break;
            case DatePicker dp: _inputs.Add(dp); Line($"[{_inputs.Count}: date] {dp.Date:yyyy/MM/dd}"); break;
            case TimePicker tp: _inputs.Add(tp); Line($"[{_inputs.Count}: time] {tp.Time:hh\\:mm}"); break;
            case InputView input:
                _inputs.Add(input);
                // Masks with asterisks, while Android's password field draws a dot for each
                // character.
                var shown = input is Entry en && en.IsPassword && !string.IsNullOrEmpty(input.Text) ? new string('*', input.Text.Length) : input.Text;
                Line($"[{_inputs.Count}: {input.Placeholder}] {shown}");
                // Tapping an entry (its line, "tap [2:" or its placeholder) focuses it, as a touch does on Android.
                _targets.Add(($"[{_inputs.Count}: {input.Placeholder}]", e, null));
                break;
            case ZXingScannerView z: _scanner = z; Line("[scanner]"); break;
            case SignaturePad.Forms.SignaturePadView pad: _pad = pad; Line($"[signature pad] {pad.Strokes.Count} strokes"); break;
            case ZXingBarcodeImageView code: Line($"[barcode] {code.BarcodeValue}"); break;
            // A web view shows the address the app set and the text of the page it loaded.
            case WebView web:
                Line($"[web] {(web as ObdeTec.Controls.HybridWebView)?.Uri ?? (web.Source as UrlWebViewSource)?.Url}");
                if (Xamarin.Forms.Platform.Android.Platform.GetRenderer(web) is Xamarin.Forms.Platform.Android.WebViewRenderer { Control.Html: string html })
                    foreach (var t in System.Text.RegularExpressions.Regex.Split(html, "<[^>]*>").Select(x => WebUtility.HtmlDecode(x).Trim()).Where(x => x.Length > 0)) Line(t);
                break;
            // A check box shows its state and is tapped by its number on the page: "tap check2".
            case Xamarin.Forms.CheckBox cb: Target($"[{(cb.IsChecked ? "x" : " ")}] check{++_checks}", () => cb.IsChecked = !cb.IsChecked); break;
            case ItemsView iv when iv.ItemsSource != null:
                foreach (var item in iv.ItemsSource)
                {
                    if (!Rows.TryGetValue((iv, item), out var row))
                    {
                        var template = iv.ItemTemplate is DataTemplateSelector sel ? sel.SelectTemplate(item, iv) : iv.ItemTemplate;
                        row = template?.CreateContent() as View ?? new Label { Text = item?.ToString() };
                        row.BindingContext = item;
                        Rows[(iv, item)] = row;
                    }
                    Line("-");
                    Walk(row);
                }
                return;
        }
        if (e is Label && !string.IsNullOrWhiteSpace(text)) Line(text);
        if (text != null) _targets.Add((text, e, null));
        foreach (var child in ((IElementController)e).LogicalChildren) Walk(child);
    }
}
