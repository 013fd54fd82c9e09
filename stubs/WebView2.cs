// A plain stand-in for the package Microsoft.Web.WebView2, whose Edge runtime exists only on
// Windows. It serves the mapped folder's files and shows a page by its title alone; each line of
// standard input is something the page does.
using System;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Allow }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            // This throws, as the runtime does, when the user-data folder cannot be made.
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string message;

        internal CoreWebView2WebMessageReceivedEventArgs(string message) { this.message = message; }

        public string TryGetWebMessageAsString() { return message; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { }

    public class CoreWebView2
    {
        private string host, folder;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public bool ContainsFullScreenElement { get; private set; }
        public string DocumentTitle { get; private set; }

        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<object> ContainsFullScreenElementChanged;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath,
            CoreWebView2HostResourceAccessKind accessKind)
        {
            host = hostName;
            folder = folderPath;
        }

        public void Navigate(string uri)
        {
            // https://<host>/<path> is served from <folder>/<path>. The page's title is read from its
            // <title>; a page that cannot be served fails, and its title stays as it was.
            string prefix = "https://" + host + "/";
            string file = uri.StartsWith(prefix) ? Path.Combine(folder, uri.Substring(prefix.Length)) : null;
            if (file != null && File.Exists(file))
            {
                Match title = Regex.Match(File.ReadAllText(file), "<title>(.*?)</title>", RegexOptions.Singleline);
                DocumentTitle = title.Success ? title.Groups[1].Value : uri;
                DocumentTitleChanged?.Invoke(this, null);
            }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs());
        }

        public void PostWebMessageAsString(string webMessageAsString)
        {
            Console.WriteLine(webMessageAsString);
        }

        // Does what the page does for one console line; the console reader calls it on the UI thread.
        public void ActAsPage(string line)
        {
            if (line.StartsWith("postMessage "))
            {
                WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(line.Substring(12)));
            }
            else if (line == "requestFullscreen" || line == "exitFullscreen")
            {
                ContainsFullScreenElement = line == "requestFullscreen";
                ContainsFullScreenElementChanged?.Invoke(this, null);
            }
            else if (line.StartsWith("window.open "))
            {
                CoreWebView2NewWindowRequestedEventArgs args = new CoreWebView2NewWindowRequestedEventArgs();
                NewWindowRequested?.Invoke(this, args);
                if (!args.Handled) Console.WriteLine("new window " + line.Substring(12));
            }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private static WebView2 newest;
        private static Thread reader;

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = new CoreWebView2();
            newest = this;
            // One background reader of standard input serves the whole process.
            if (reader == null)
            {
                reader = new Thread(ReadConsole) { IsBackground = true };
                reader.Start();
            }
            return Task.CompletedTask;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            TextRenderer.DrawText(e.Graphics, CoreWebView2?.DocumentTitle, Font, ClientRectangle, Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        private static void ReadConsole()
        {
            // Each line goes to the UI thread of the newest control as something its page does.
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                WebView2 web = newest;
                web.BeginInvoke(new Action<string>(web.CoreWebView2.ActAsPage), line);
            }
        }
    }
}
