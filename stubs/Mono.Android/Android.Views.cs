// Stand-in for Android.Views, Android.Widget, Android.Media and Android.Net: views and widgets keep their values, nothing draws.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;

namespace Android.Views
{
    public class View : Java.Lang.Object
    {
        public View(Context context) { Context = context; }
        public Context Context { get; }
        public Drawable Background { get; set; }
        public int[] Padding { get; private set; } = new int[4];
        public void SetBackgroundColor(Color color) => Background = new ColorDrawable(color);
        public void SetBackground(Drawable background) => Background = background;
        public void SetPadding(int left, int top, int right, int bottom) => Padding = new[] { left, top, right, bottom };
        public bool Post(Action action) { Android.OS.Looper.MainLooper.Post(_ => action(), null); return true; }
    }

    [Flags]
    public enum GravityFlags { Top = 48, Bottom = 80, Center = 17 }

    public class WindowManagerLayoutParams
    {
        public const float BrightnessOverrideNone = -1;
        public float ScreenBrightness { get; set; } = BrightnessOverrideNone;
        /// <summary>
        /// Only ScreenBrightness is copied and 0 is returned, while Android copies every field and
        /// returns flags of what changed.
        /// </summary>
        public int CopyFrom(WindowManagerLayoutParams o) { ScreenBrightness = o.ScreenBrightness; return 0; }
    }

    public class Window
    {
        public WindowManagerLayoutParams Attributes { get; set; } = new WindowManagerLayoutParams();
        public Color StatusBarColor { get; private set; }
        public void SetStatusBarColor(Color color) => StatusBarColor = color;
    }
}

namespace Android.Widget
{
    using Android.Views;

    public enum ToastLength { Short = 0, Long = 1 }

    public class TextView : View
    {
        public TextView(Context context) : base(context) { }
        public string Text { get; set; }
        public float TextSize { get; set; }
        public Color TextColor { get; private set; }
        public void SetTextColor(Color color) => TextColor = color;
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context) { }
    }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context) { }
        public Drawable Drawable { get; private set; }
        public void SetImageDrawable(Drawable drawable) => Drawable = drawable;
    }

    public class Toast : Java.Lang.Object
    {
        /// <summary>Toasts shown, oldest first; the host reads them.</summary>
        public static List<Toast> Shown { get; } = new List<Toast>();
        public Toast(Context context) { }
        public ToastLength Duration { get; set; }
        public View View { get; set; }
        public GravityFlags Gravity { get; private set; }
        public int XOffset { get; private set; }
        public int YOffset { get; private set; }
        public void SetGravity(GravityFlags gravity, int xOffset, int yOffset) { Gravity = gravity; XOffset = xOffset; YOffset = yOffset; }
        public void Show() { lock (Shown) Shown.Add(this); }
    }
}

namespace Android.Media
{
    public class AudioAttributes : Java.Lang.Object { }

    /// <summary>Keeps the loaded sounds and the ones played; nothing sounds.</summary>
    public class SoundPool : Java.Lang.Object
    {
        public List<string> Loaded { get; } = new List<string>();
        public List<int> Played { get; } = new List<int>();
        public int MaxStreams { get; private set; }
        public AudioAttributes AudioAttributes { get; private set; }
        public event EventHandler<LoadCompleteEventArgs> LoadComplete;
        /// <summary>
        /// The id is the count of loaded paths, and LoadComplete is raised at once with no status,
        /// before Load returns. Android loads in the background and reports a status when done.
        /// </summary>
        public int Load(string path, int priority) { Loaded.Add(path); LoadComplete?.Invoke(this, new LoadCompleteEventArgs(Loaded.Count)); return Loaded.Count; }
        /// <summary>
        /// Nothing plays, and the returned number counts calls rather than naming a stream. An
        /// unknown soundID is not refused, as Android does by returning 0.
        /// </summary>
        public int Play(int soundID, float leftVolume, float rightVolume, int priority, int loop, float rate) { Played.Add(soundID); return Played.Count; }

        public class LoadCompleteEventArgs : EventArgs
        {
            public LoadCompleteEventArgs(int sampleId) { SampleId = sampleId; }
            public int SampleId { get; }
        }

        public class Builder : Java.Lang.Object
        {
            readonly SoundPool _pool = new SoundPool();
            public Builder SetMaxStreams(int maxStreams) { _pool.MaxStreams = maxStreams; return this; }
            public Builder SetAudioAttributes(AudioAttributes attributes) { _pool.AudioAttributes = attributes; return this; }
            public SoundPool Build() => _pool;
        }
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        readonly string _s;
        Uri(string s) { _s = s; }
        public static Uri Parse(string uriString) => new Uri(uriString);
        public string Path => System.Uri.TryCreate(_s, UriKind.Absolute, out var u) ? System.Uri.UnescapeDataString(u.AbsolutePath) : _s.Split('?', '#')[0];
        public override string ToString() => _s;
    }
}
