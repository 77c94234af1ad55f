// Stand-in for the phone and for Mono.Android, AndroidX.Core and Firebase Messaging: it prints what the phone does.
using Android.Content;
using Android.Views;
using Android.Webkit;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using _Microsoft.Android.Resource.Designer;

namespace Android.App
{
    public class ActivityAttribute : Attribute
    {
        public string Label, Theme;
        public bool MainLauncher, NoHistory;
    }

    public static class Application
    {
        public static readonly Context Context = new();
    }

    public class Activity : Context
    {
        private readonly Dictionary<int, View> views = new();
        private volatile bool finished;
        protected virtual void OnCreate(OS.Bundle savedInstanceState) { }
        protected virtual void OnDestroy() { }
        public virtual void OnBackPressed() => Finish();
        /// <summary>
        /// An id missing from the loaded layout throws KeyNotFoundException here, unlike Android,
        /// whose FindViewById returns null.
        /// </summary>
        public T FindViewById<T>(int id) where T : View => (T)views[id];

        public void Finish()
        {
            Console.WriteLine($"finish {GetType().Name}");
            finished = true;
        }

        public void SetContentView(int layoutResID)
        {
            var name = typeof(ResourceConstant.Layout).GetFields().First(f => (int)f.GetValue(null) == layoutResID).Name;
            foreach (var element in Load($"Resources/layout/{name}.xml").DescendantsAndSelf().Where(e => e.Attribute(Schema + "id") != null))
            {
                var id = typeof(ResourceConstant.Id).GetField(element.Attribute(Schema + "id").Value.Split('/')[1]);
                views[(int)id.GetValue(null)] = (View)Activator.CreateInstance(typeof(View).Assembly.GetTypes().First(t => t.Name == element.Name.LocalName), this);
            }
        }

        // Launches the app, then hands it the user's input.
        public static void Main(string[] args)
        {
            online = !args.Contains("offline");
            receivers = new();
            var type = typeof(Activity).Assembly.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            var activity = Launch(type);
            SpinWait.SpinUntil(() => activity.finished);
            activity = Launch(started);
            var web = activity.views.Values.OfType<WebView>().First();
            for (string line; !activity.finished && (line = Console.ReadLine()) != null;)
            {
                var words = line.Split(' ', 3);
                if (words[0] == "back")
                {
                    activity.OnBackPressed();
                }
                else if (words[0] == "open" && !web.client.ShouldOverrideUrlLoading(web, words[1]))
                {
                    web.LoadUrl(words[1]);
                }
                else if (words[0] is "online" or "offline")
                {
                    online = words[0] == "online";
                    foreach (var (receiver, filter, context) in receivers.FindAll(r => r.Filter.Action == "android.net.conn.CONNECTIVITY_CHANGE"))
                    {
                        receiver.OnReceive(context, new Intent(filter.Action));
                    }
                }
                else if (words[0] == "share")
                {
                    var page = web.interfaces["Android"];
                    page.GetType().GetMethods().First(m => m.GetCustomAttribute<Java.Interop.ExportAttribute>()?.Name == "shareImageWithText").Invoke(page, words[1..]);
                }
            }
            activity.OnDestroy();
        }

        private static Activity Launch(Type type)
        {
            var activity = (Activity)Activator.CreateInstance(type);
            activity.OnCreate(null);
            return activity;
        }
    }
}

namespace Android.OS
{
    public class Bundle { }
}

namespace Android.Content
{
    public class Context
    {
        public const string ConnectivityService = "connectivity";
        internal static readonly XNamespace Schema = "http://schemas.android.com/apk/res/android";
        internal static bool online;
        internal static List<(BroadcastReceiver Receiver, IntentFilter Filter, Context Context)> receivers;
        internal static Type started;
        internal static XElement Load(string path) => XDocument.Load(Path.Combine(AppContext.BaseDirectory, path)).Root;
        internal static readonly XElement Manifest = Load("AndroidManifest.xml");
        public string PackageName => (string)Manifest.Attribute("package");
        public PackageManager PackageManager => new();
        public Java.IO.File CacheDir => new(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), PackageName)).FullName);
        /// <summary>
        /// The name is ignored and a ConnectivityManager comes back for any service, unlike
        /// Android, which returns the service that the name asks for.
        /// </summary>
        public object GetSystemService(string name) => new Android.Net.ConnectivityManager();
        public void RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter) => receivers.Add((receiver, filter, this));
        public void UnregisterReceiver(BroadcastReceiver receiver) => receivers.RemoveAll(r => r.Receiver == receiver);

        public void StartActivity(Intent intent)
        {
            Console.WriteLine($"start {intent}");
            started = intent.component;
        }
    }

    public class PackageManager
    {
        /// <summary>
        /// The package name and flags are ignored and the version code is read from the manifest,
        /// unlike Android, which throws NameNotFoundException for a package that is not installed.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, int flags) => new((int)Context.Manifest.Attribute(Context.Schema + "versionCode"));
    }

    public record PackageInfo(int VersionCode);

    public abstract class BroadcastReceiver
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public record IntentFilter(string Action);

    public enum ActivityFlags
    {
        GrantReadUriPermission = 1
    }

    public class Intent
    {
        public const string ActionDial = "android.intent.action.DIAL", ActionView = "android.intent.action.VIEW", ActionSend = "android.intent.action.SEND";
        public const string ExtraStream = "android.intent.extra.STREAM", ExtraText = "android.intent.extra.TEXT";
        internal readonly Type component;
        private readonly List<object> details = new();
        public Intent(string action, Android.Net.Uri data = null) => details.AddRange(new object[] { action, data });
        public Intent(Context context, Type component) => details.Add((this.component = component).Name);
        public void SetPackage(string packageName) => details.Add(packageName);
        public void SetType(string type) => details.Add(type);
        public void PutExtra(string name, object value) => details.Add($"{name.Split('.').Last()}={value}");
        public void AddFlags(ActivityFlags flags) => details.Add(flags);
        public static Intent CreateChooser(Intent target, string title) => new("android.intent.action.CHOOSER") { details = { $"TITLE={title}", $"INTENT={target}" } };
        /// <summary>
        /// Prints the action, data, extras and flags joined by spaces, not Android's "Intent {
        /// act=... }" form.
        /// </summary>
        public override string ToString() => string.Join(" ", details.Where(d => d != null));
    }
}

namespace Android.Net
{
    public class Uri(string text)
    {
        public static Uri Parse(string uriString) => new(uriString);
        public override string ToString() => text;
    }

    public record NetworkInfo(bool IsConnected);

    public class ConnectivityManager
    {
        public NetworkInfo ActiveNetworkInfo => new(Context.online);
    }
}

namespace Android.Views
{
    public enum ViewStates
    {
        Visible
    }

    public class View(Context context)
    {
        public readonly Context Context = context;
        public ViewStates Visibility;
    }
}

namespace Android.Webkit
{
    public class JavascriptInterfaceAttribute : Attribute { }

    public class WebSettings
    {
        public bool JavaScriptEnabled, DomStorageEnabled;
    }

    public class WebViewClient
    {
        public virtual void OnPageFinished(WebView view, string url) { }
        public virtual bool ShouldOverrideUrlLoading(WebView view, string url) => false;
    }

    public class WebChromeClient { }

    public class WebView(Context context) : View(context)
    {
        public readonly WebSettings Settings = new();
        internal readonly Dictionary<string, Java.Lang.Object> interfaces = new();
        internal WebViewClient client;
        /// <summary>
        /// Empty body; Android's WebView does clear its cache here.
        /// </summary>
        public void ClearCache(bool includeDiskFiles) { }
        public void SetWebViewClient(WebViewClient client) => this.client = client;
        public void SetWebChromeClient(WebChromeClient client) { }
        public void AddJavascriptInterface(Java.Lang.Object obj, string name) => interfaces[name] = obj;
        /// <summary>
        /// Prints the script without running it and never calls resultCallback, unlike Android,
        /// which runs the script and passes its result to the callback.
        /// </summary>
        public void EvaluateJavascript(string script, object resultCallback) => Console.WriteLine($"script {script}");

        public void LoadUrl(string url)
        {
            if (url.StartsWith("file:///android_asset/") && !File.Exists(Path.Combine(AppContext.BaseDirectory, "Assets", url[22..])))
            {
                throw new FileNotFoundException(url);
            }
            Console.WriteLine($"load {url}");
            // OnPageFinished is called at once on the caller's thread, and a missing asset throws
            // above, whereas Android loads asynchronously and reports errors to the client.
            client?.OnPageFinished(this, url);
        }
    }
}

namespace Android.Widget
{
    public enum ToastLength
    {
        Short
    }

    public class Toast(string text)
    {
        /// <summary>
        /// The duration is ignored.
        /// </summary>
        public static Toast MakeText(Context context, string text, ToastLength duration) => new(text);
        public void Show() => Console.WriteLine($"toast {text}");
    }
}

namespace AndroidX.Core.Content
{
    public static class FileProvider
    {
        public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file)
        {
            var paths = Context.Manifest.Descendants("provider").First(p => (string)p.Attribute(Context.Schema + "authorities") == authority)
                .Element("meta-data").Attribute(Context.Schema + "resource").Value;
            var (name, relative) = Context.Load($"Resources/{paths[1..]}.xml").Elements("cache-path")
                .Select(r => ((string)r.Attribute("name"), Path.GetRelativePath(Path.Combine(context.CacheDir.AbsolutePath, (string)r.Attribute("path")), file.AbsolutePath)))
                .First(r => !r.Item2.StartsWith(".."));
            return Android.Net.Uri.Parse($"content://{authority}/{name}/{relative}");
        }
    }
}

namespace Firebase.Messaging
{
    public class FirebaseMessaging
    {
        public static readonly FirebaseMessaging Instance = new();
        public void SubscribeToTopic(string topic) => Console.WriteLine($"subscribe {topic}");
    }
}

namespace Java.Lang
{
    public class Object { }
}

namespace Java.IO
{
    public record File(string AbsolutePath);
}

namespace Java.Interop
{
    public class ExportAttribute(string name) : Attribute
    {
        public readonly string Name = name;
    }
}

namespace _Microsoft.Android.Resource.Designer
{
    public class ResourceConstant
    {
        public class Layout
        {
            public const int activity_main = 1;
        }

        public class Id
        {
            public const int webview = 2;
        }
    }
}
