/*
 * Shows a web app inside a WebView and switches between the remote site and a bundled offline page
 * as connectivity changes. SplashActivity is the launcher: after a delay it starts MainActivity
 * and closes itself. MainActivity subscribes to push notifications, reads the app version code and
 * sets up the WebView. Its client writes that version into localStorage after each page load and
 * sends chosen URLs to other apps. A JavaScript bridge named "Android" lets pages share images. A
 * NetworkChangeReceiver, registered in OnCreate and unregistered in OnDestroy, reloads the WebView
 * only when the connected state actually flips.
 */
using Android.App;
using Android.OS;
using Android.Webkit;
using Android.Content;
using Android.Net;
using Android.Widget;
using System;
using System.Threading.Tasks;
using AndroidX.Core.Content;
using System.IO;
using System.Net;
using Firebase.Messaging;

namespace LorriVo
{
    [Activity(Label = "@string/app_name", Theme = "@android:style/Theme.NoTitleBar")]
    public class MainActivity : Activity
    {
        private WebView webView;
        private NetworkChangeReceiver networkChangeReceiver;
        /// <summary>
        /// Package version code, handed to the client as a string so pages can read it from
        /// localStorage under "app_version".
        /// </summary>
        private int appVersion;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.activity_main);

            // Subscribe to 'all' topic for notifications
            FirebaseMessaging.Instance.SubscribeToTopic("all");

            // Get app version
            var context = Application.Context;
            var packageInfo = context.PackageManager.GetPackageInfo(context.PackageName, 0);
            appVersion = packageInfo.VersionCode;

            webView = FindViewById<WebView>(Resource.Id.webview);
            webView.Settings.JavaScriptEnabled = true;
            webView.Settings.DomStorageEnabled = true; // Enable localStorage
            // Passing true also drops disk-cached files, so each launch fetches the remote page
            // fresh.
            webView.ClearCache(true); // Clear cache on start
            webView.SetWebViewClient(new MyWebViewClient(appVersion.ToString(), this));
            webView.SetWebChromeClient(new WebChromeClient());
            // Pages reach this object as window.Android. Only its members marked with
            // JavascriptInterface, here shareImageWithText, can be called from script.
            webView.AddJavascriptInterface(new WebAppInterface(this), "Android"); // Add JavaScript interface

            networkChangeReceiver = new NetworkChangeReceiver(webView);
            // The receiver records the current state when it is constructed. A broadcast that
            // reports that same state therefore does not reload the page that LoadUrl is about to
            // show.
            RegisterReceiver(networkChangeReceiver, new IntentFilter("android.net.conn.CONNECTIVITY_CHANGE"));

            LoadUrl();
        }

        public override void OnBackPressed()
        {
            webView.EvaluateJavascript("handleBackButton()", null);
        }

        private void LoadUrl()
        {
            // Only the first choice is made here; later switches are made by
            // NetworkChangeReceiver.
            if (IsNetworkAvailable())
            {
                webView.LoadUrl("https://app.shop.example");
            }
            else
            {
                webView.LoadUrl("file:///android_asset/no_connection.html");
            }
        }

        private bool IsNetworkAvailable()
        {
            var connectivityManager = (ConnectivityManager)GetSystemService(Context.ConnectivityService);
            var activeNetworkInfo = connectivityManager?.ActiveNetworkInfo;
            // No active network, or no connectivity service, counts as offline.
            return activeNetworkInfo != null && activeNetworkInfo.IsConnected;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            if (networkChangeReceiver != null)
            {
                UnregisterReceiver(networkChangeReceiver);
            }
        }

        private class MyWebViewClient : WebViewClient
        {
            private readonly string version;
            private readonly Activity activity;
            private readonly Action onUserInteraction;

            public MyWebViewClient(string appVersion, Activity activity)
            {
                version = appVersion;
                this.activity = activity;
            }

            /// <summary>
            /// Runs after every finished load, including the offline page. The version is numeric,
            /// so the quotes need no escaping: version code 12 gives
            /// localStorage.setItem('app_version', '12').
            /// </summary>
            public override void OnPageFinished(WebView view, string url)
            {
                // Set app version in localStorage
                string script = $"localStorage.setItem('app_version', '{version}');";
                view.EvaluateJavascript(script, null);
                view.Visibility = Android.Views.ViewStates.Visible;
                base.OnPageFinished(view, url);
            }

            /// <summary>
            /// Returning true cancels the WebView navigation; any URL not matched here falls
            /// through to base and loads inside the WebView.
            /// </summary>
            public override bool ShouldOverrideUrlLoading(WebView view, string url)
            {
                if (url.StartsWith("xamarin://exit"))
                {
                    activity.Finish();
                    return true;
                }
                else if (url.StartsWith("tel:"))
                {
                    // ActionDial opens the dialer with the number filled in; it does not place the
                    // call.
                    Intent intent = new Intent(Intent.ActionDial, Android.Net.Uri.Parse(url));
                    view.Context.StartActivity(intent);
                    return true;
                }
                else if (url.StartsWith("https://t.me/") ||
                         url.StartsWith("https://goo.gl/maps/") ||
                         url.StartsWith("https://rubika.ir/") ||
                         url.StartsWith("https://wa.me/") ||
                         url.StartsWith("https://img.shop.example/"))
                {
                    Intent intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse(url));
                    if (url.StartsWith("https://wa.me/"))
                    {
                        // SetPackage limits the view intent to that one app instead of letting the
                        // system choose a handler.
                        intent.SetPackage("com.whatsapp");
                    }
                    view.Context.StartActivity(intent);
                    return true;
                }
                return base.ShouldOverrideUrlLoading(view, url);
            }
        }
    }

    public class NetworkChangeReceiver : BroadcastReceiver
    {
        private WebView _webView;
        private bool _isConnected;

        public NetworkChangeReceiver(WebView webView)
        {
            _webView = webView;
            _isConnected = IsNetworkAvailable(webView.Context);
        }

        /// <summary>
        /// Worked case: offline, then a broadcast reports connected, so _isConnected flips to true
        /// and the remote URL loads. Further broadcasts that report connected change nothing.
        /// </summary>
        public override void OnReceive(Context context, Intent intent)
        {
            bool isConnected = IsNetworkAvailable(context);
            if (isConnected != _isConnected)
            {
                _isConnected = isConnected;
                _webView.LoadUrl(isConnected ? "https://app.shop.example" : "file:///android_asset/no_connection.html");
            }
        }

        private bool IsNetworkAvailable(Context context)
        {
            var connectivityManager = (ConnectivityManager)context.GetSystemService(Context.ConnectivityService);
            var activeNetworkInfo = connectivityManager?.ActiveNetworkInfo;
            return activeNetworkInfo != null && activeNetworkInfo.IsConnected;
        }
    }

    public class WebAppInterface : Java.Lang.Object
    {
        private Context context;

        public WebAppInterface(Context context)
        {
            this.context = context;
        }

        [Android.Webkit.JavascriptInterface]
        [Java.Interop.Export("shareImageWithText")]
        public async void ShareImageWithText(string imageUrl, string text)
        {
            try
            {
                // Only absolute http or https URLs are accepted. Anything else throws here and
                // ends up in the catch below.
                if (!System.Uri.TryCreate(imageUrl, UriKind.Absolute, out System.Uri imageUri) ||
                    (imageUri.Scheme != System.Uri.UriSchemeHttps && imageUri.Scheme != System.Uri.UriSchemeHttp))
                {
                    throw new ArgumentException("Unsupported image URL", nameof(imageUrl));
                }

                using (WebClient webClient = new WebClient())
                {
                    byte[] imageData = await webClient.DownloadDataTaskAsync(imageUri);
                    // The fixed name means every share overwrites the previous file in the cache
                    // directory.
                    string fileName = "shared_image.jpg";
                    string filePath = Path.Combine(context.CacheDir.AbsolutePath, fileName);
                    File.WriteAllBytes(filePath, imageData);

                    Java.IO.File file = new Java.IO.File(filePath);
                    // The authority must match a FileProvider declared as package name plus
                    // ".fileprovider", and that provider's paths must cover the cache directory.
                    // Otherwise this call throws and the toast is shown.
                    Android.Net.Uri contentUri = FileProvider.GetUriForFile(context, context.PackageName + ".fileprovider", file);

                    Intent shareIntent = new Intent(Intent.ActionSend);
                    shareIntent.SetType("image/*");
                    shareIntent.PutExtra(Intent.ExtraStream, contentUri);
                    shareIntent.PutExtra(Intent.ExtraText, text);
                    // Lets the receiving app read the content URI without any storage permission
                    // of its own.
                    shareIntent.AddFlags(ActivityFlags.GrantReadUriPermission);
                    context.StartActivity(Intent.CreateChooser(shareIntent, "اشتراک‌گذاری محصول"));
                }
            }
            catch (Exception)
            {
                // Shown for any failure along the way: a bad URL, a failed download, a failed file
                // write or a provider error.
                Toast.MakeText(context, "خطا در اشتراک‌گذاری تصویر", ToastLength.Short).Show();
            }
        }
    }

    /// <summary>
    /// NoHistory keeps the splash out of the back stack, so back from MainActivity does not return
    /// to it.
    /// </summary>
    [Activity(Label = "@string/app_name", Theme = "@style/SplashTheme", MainLauncher = true, NoHistory = true)]
    public class SplashActivity : Android.App.Activity
    {
        protected override async void OnCreate(Android.OS.Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Wait for 2 seconds
            Task.Delay(2000).ContinueWith((_) =>
            {
                StartActivity(new Intent(Application.Context, typeof(MainActivity)));
                Finish();
            });
        }
    }

    public class Resource : _Microsoft.Android.Resource.Designer.ResourceConstant
    {
    }
}
