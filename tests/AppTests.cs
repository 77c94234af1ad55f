/*
 * Runs the whole app through the stub's Activity.Main, feeding commands through Console input and
 * checking the lines it prints. Run replaces Console.Out and Console.In for the whole process.
 * Launch prints five lines (start, finish, subscribe, load, script), so index 5 holds the first
 * answer to any input. The share test serves an image from a local HttpListener and waits for the
 * chooser line before checking it.
 */
using Android.App;
using System;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

namespace LorriVo.Tests
{
    public class AppTests
    {
        private static StringWriter Run(string input, params string[] args)
        {
            var output = new StringWriter();
            Console.SetOut(output);
            Console.SetIn(new StringReader(input));
            Activity.Main(args);
            return output;
        }

        [Fact]
        public void LaunchOpensTheShop()
        {
            Assert.Equal("start MainActivity\nfinish SplashActivity\nsubscribe all\nload https://app.shop.example\nscript localStorage.setItem('app_version', '1');\n", Run("").ToString());
        }

        [Fact]
        public void NetworkChangesSwapTheOfflinePageAndTheShop()
        {
            var lines = Run("online\nonline\noffline", "offline").ToString().Split('\n');
            Assert.Equal("load file:///android_asset/no_connection.html", lines[3]);
            Assert.Equal("load https://app.shop.example", lines[5]);
            Assert.Equal(lines[3], lines[7]);
        }

        [Theory]
        [InlineData("back", "script handleBackButton()")]
        [InlineData("open xamarin://exit", "finish MainActivity")]
        [InlineData("open tel:021", "start android.intent.action.DIAL tel:021")]
        [InlineData("open https://t.me/x", "start android.intent.action.VIEW https://t.me/x")]
        [InlineData("open https://wa.me/98", "start android.intent.action.VIEW https://wa.me/98 com.whatsapp")]
        [InlineData("open https://app.shop.example/cart", "load https://app.shop.example/cart")]
        [InlineData("share ftp://x/a.jpg t", "toast خطا در اشتراک‌گذاری تصویر")]
        public void InputGetsItsAnswer(string input, string answer)
        {
            Assert.Equal(answer, Run(input).ToString().Split('\n')[5]);
        }

        [Fact]
        public void ShareStartsTheChooser()
        {
            var server = "http://127.0.0.1:18431/";
            using var listener = new HttpListener { Prefixes = { server } };
            listener.Start();
            // Only the first request is answered, with a three-byte body, and the response is
            // closed right away.
            listener.GetContextAsync().ContinueWith(c => c.Result.Response.Close(new byte[] { 1, 2, 3 }, false));
            var output = Run($"share {server}a.jpg Nice shoes");
            // The share work may finish after Main returns, so this waits up to ten seconds for
            // the chooser line.
            SpinWait.SpinUntil(() => output.ToString().Contains("CHOOSER"), 10000);
            Assert.Equal("start android.intent.action.CHOOSER TITLE=اشتراک‌گذاری محصول INTENT=android.intent.action.SEND image/* STREAM=content://com.lorrivo.app.fileprovider/cache/shared_image.jpg TEXT=Nice shoes GrantReadUriPermission", output.ToString().Split('\n')[5]);
        }
    }
}
