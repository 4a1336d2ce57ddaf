// Stand-in for the WebView2 SDK (Microsoft.Web.WebView2.Core and .WinForms) and the Edge runtime
// behind it, which do not exist off Windows. It is no browser: no page is drawn and no JavaScript
// runs. The page's side of the message channel is this process's standard streams instead: every
// posted message is one line on stdout, and every non-empty line read from stdin is a message from
// the page. Only the members that the setup calls are here.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }

    public class CoreWebView2EnvironmentOptions { }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            if (!string.IsNullOrEmpty(userDataFolder)) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) { WebMessageAsJson = json; }

        public string WebMessageAsJson { get; private set; }
    }

    public class CoreWebView2
    {
        readonly Control host;
        readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal CoreWebView2(Control host) { this.host = host; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            folders[hostName] = folderPath;
        }

        // The channel opens only when the address maps to a page file that exists.
        public void Navigate(string uri)
        {
            Uri u = new Uri(uri);
            string folder;
            if (!folders.TryGetValue(u.Host, out folder) || !File.Exists(Path.Combine(folder, Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/'))))
            {
                Console.Error.WriteLine("WebView2 stand-in: no page at " + uri);
                return;
            }
            new Thread(ReadPage) { IsBackground = true }.Start();
        }

        void ReadPage()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                string json = line.Trim();
                if (json.Length == 0) continue;
                // Messages are raised on the UI thread, as the real control does, and what a handler
                // throws goes to the message loop's exception handling; once the window is gone
                // nothing is left to hear them.
                try { host.BeginInvoke((Action)delegate { Raise(json); }); }
                catch (InvalidOperationException) { return; }
            }
        }

        void Raise(string json)
        {
            try
            {
                EventHandler<CoreWebView2WebMessageReceivedEventArgs> h = WebMessageReceived;
                if (h != null) h(this, new CoreWebView2WebMessageReceivedEventArgs(json));
            }
            catch (Exception ex) { Application.OnThreadException(ex); }
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Console.Out.WriteLine(webMessageAsJson);
            Console.Out.Flush();
        }

        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            using (Bitmap bmp = new Bitmap(Math.Max(host.Width, 1), Math.Max(host.Height, 1)))
            {
                host.DrawToBitmap(bmp, new Rectangle(Point.Empty, bmp.Size));
                bmp.Save(imageStream, imageFormat == CoreWebView2CapturePreviewImageFormat.Png ? ImageFormat.Png : ImageFormat.Jpeg);
            }
            return Task.FromResult(0);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }
    }
}
