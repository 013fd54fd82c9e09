/*
 * Hosts a local web app in a WebView2 control inside a single Windows Forms window, serving it
 * from an "app" folder beside the executable through a virtual host name. On load the form checks
 * that folder, creates a WebView2 environment whose user data sits under local application data,
 * disables browser features, and navigates, while a splash label shows until the first navigation
 * completes. The page talks back through string web messages: "snap|name|base64" writes a PNG into
 * a folder under the user's Pictures and replies "saved|path", and "open|path" selects such a file
 * in Explorer. The page and F11 both toggle full screen through one method that keeps its state in
 * two fields.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// Native desktop shell around the atlas. Hosts the web app inside WebView2 from a
/// virtual host name mapped to the local "app" folder.
/// </summary>
internal static class Program
{
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    [STAThread]
    private static void Main()
    {
        // Any failure to set DPI awareness is ignored and start-up continues.
        try { SetProcessDPIAware(); } catch { }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new AtlasForm());
    }
}

internal class AtlasForm : Form
{
    private static readonly Color Navy = Color.FromArgb(4, 19, 48);
    private readonly WebView2 web;
    private readonly Label splash;
    /// <summary>
    /// True while borderless full screen is on; SetFullScreen compares against it so repeated
    /// requests do nothing.
    /// </summary>
    private bool fullScreen;
    /// <summary>
    /// Window state captured on entering full screen and restored on leaving it.
    /// </summary>
    private FormWindowState prevState;

    public AtlasForm()
    {
        Text = "Riverton Sports College — Anatomy Atlas";
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        BackColor = Navy;
        MinimumSize = new Size(1000, 650);
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1400, 860);
        WindowState = FormWindowState.Maximized;
        KeyPreview = true;

        // Hidden until navigation completes so the splash label is what shows; the default
        // background matches the form colour.
        web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Navy, Visible = false };
        splash = new Label
        {
            Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.White, BackColor = Navy,
            Font = new Font("Segoe UI", 16f, FontStyle.Regular),
            Text = "RIVERTON SPORTS COLLEGE\n\nLoading the 3D anatomy atlas…"
        };
        Controls.Add(web);
        Controls.Add(splash);

        Load += OnLoad;
    }

    /// <summary>
    /// Each failure path shows a message and closes the form before any WebView2 setup is applied.
    /// </summary>
    private async void OnLoad(object sender, EventArgs e)
    {
        // The atlas files live next to the executable.
        string appDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app");
        if (!File.Exists(Path.Combine(appDir, "index.html")))
        {
            MessageBox.Show(this, "The \"app\" folder was not found next to the program.\nKeep the program together with its \"app\" folder.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
            return;
        }

        try
        {
            // WebView2 data (it writes caches) goes to LocalAppData, never into the program folder.
            string userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "NorritroAnatomyAtlas");
            // A null browser folder selects an installed runtime; if none exists, this or the next
            // await throws into the catch below.
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, userData);
            await web.EnsureCoreWebView2Async(env);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Microsoft Edge WebView2 Runtime is required to run this program.\n" +
                "Install it from Microsoft (search \"WebView2 Runtime\") and start the program again.\n\nDetails: " + ex.Message,
                Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
            return;
        }

        // Settings and handlers are applied before the first Navigate, so the first page already
        // runs under them.
        CoreWebView2 core = web.CoreWebView2;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        core.Settings.IsPasswordAutosaveEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;

        core.SetVirtualHostNameToFolderMapping("atlas.local", appDir, CoreWebView2HostResourceAccessKind.Allow);

        // Requests to open new windows are suppressed.
        core.NewWindowRequested += (s, a) => { a.Handled = true; };

        // Full screen requested by the web app uses the window.
        core.ContainsFullScreenElementChanged += (s, a) => SetFullScreen(core.ContainsFullScreenElement);

        // Fires after every navigation; only the first one changes what is visible.
        core.NavigationCompleted += (s, a) => { web.Visible = true; splash.Visible = false; };
        core.DocumentTitleChanged += (s, a) => { Text = core.DocumentTitle; };
        core.WebMessageReceived += OnWebMessage;
        core.Navigate("https://atlas.local/index.html");
    }

    private static string PicturesDir()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            "Norritro Anatomy Atlas");
    }

    private void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string msg;
        // This call throws when the message was not posted as a string, and such messages are
        // dropped.
        try { msg = e.TryGetWebMessageAsString(); } catch { return; }
        if (msg == null) return;
        try
        {
            if (msg.StartsWith("snap|"))
            {
                // Searches after the five-character prefix: for "snap|heart|iVBOR…", sep is 10,
                // the name is "heart" and the data starts at index 11.
                int sep = msg.IndexOf('|', 5);
                if (sep < 0) return;
                string name = msg.Substring(5, sep - 5);
                // For example, "arm:left" becomes "arm-left", then "arm-left.png" below.
                foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '-');
                if (!name.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) name += ".png";
                string dir = PicturesDir();
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, name);
                // A file with the same name is overwritten; malformed base64 throws and reaches
                // the catch below.
                File.WriteAllBytes(path, Convert.FromBase64String(msg.Substring(sep + 1)));
                web.CoreWebView2.PostWebMessageAsString("saved|" + path);
            }
            else if (msg.StartsWith("open|"))
            {
                // Resolving the full path first collapses ".." segments, so the prefix test sees
                // where the path really points.
                string path = Path.GetFullPath(msg.Substring(5));
                // The appended separator stops a sibling folder whose name merely starts with the
                // same text from matching; paths outside the folder or to missing files are
                // ignored silently.
                if (path.StartsWith(PicturesDir() + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                    && File.Exists(path))
                    System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\"");
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "The picture could not be saved.\n\n" + ex.Message, Text,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void SetFullScreen(bool on)
    {
        // Makes the call idempotent, so the page's event and F11 cannot capture prevState twice.
        if (on == fullScreen) return;
        fullScreen = on;
        if (on)
        {
            prevState = WindowState;
            FormBorderStyle = FormBorderStyle.None;
            // Passing through Normal makes the following Maximized apply again under the new
            // borderless style.
            WindowState = FormWindowState.Normal;
            WindowState = FormWindowState.Maximized;  // ensure it covers the taskbar
        }
        else
        {
            FormBorderStyle = FormBorderStyle.Sizable;
            WindowState = FormWindowState.Normal;
            // A minimized previous state is replaced by Maximized so leaving full screen never
            // hides the window.
            WindowState = prevState == FormWindowState.Minimized ? FormWindowState.Maximized : prevState;
        }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Returning true marks F11 as handled so base processing skips it.
        if (keyData == Keys.F11) { SetFullScreen(!fullScreen); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
