/*
 * Tests drive AtlasForm under Mono and check what it shows, saves, opens and sends back to the
 * page. The constructor sends Console.Out into a buffer and starts a timer that records and closes
 * any message box. Each test runs against that shared state until Dispose puts the console back.
 * Start builds and shows the form and returns its CoreWebView2, through which a test plays the
 * page with ActAsPage. Parallel runs are off because tests change process-wide settings such as
 * the console, PATH and XDG_DATA_HOME.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs AtlasForm as Program.cs does, with the stand-in acting as the page. What the page receives
// is read from standard output, and each message box is read and closed.
public class AtlasFormTests : IDisposable
{
    private readonly TextWriter console = Console.Out;
    private readonly StringWriter output = new StringWriter();
    /// <summary>
    /// A message box blocks the call that opened it until a tick closes it, so box is already set
    /// when that call returns.
    /// </summary>
    private readonly System.Windows.Forms.Timer boxCloser = new System.Windows.Forms.Timer { Interval = 50 };
    /// <summary>
    /// Stays null until a box appears, and holds only the text of the latest one.
    /// </summary>
    private string box;
    private AtlasForm form;

    public AtlasFormTests()
    {
        Console.SetOut(output);
        // Mono's message box is a form; the timer ticks inside its modal loop.
        boxCloser.Tick += (s, e) =>
        {
            Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(o => o.GetType().Name == "MessageBoxForm");
            if (f == null) return;
            // The text comes from a non-public field of that Mono form, looked up by name.
            box = (string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
            f.Close();
        };
        boxCloser.Start();
    }

    public void Dispose()
    {
        boxCloser.Dispose();
        // form is still null if a test fails before Start.
        form?.Dispose();
        Console.SetOut(console);
    }

    private CoreWebView2 Start()
    {
        form = new AtlasForm();
        WebView2 web = form.Controls.OfType<WebView2>().Single();
        // Mono throws here when the form has closed during its Load.
        try { form.Show(); } catch (ObjectDisposedException) { }
        return web.CoreWebView2;
    }

    [Fact]
    public void StartShowsThePageInPlaceOfTheSplash()
    {
        Start();
        Assert.True(form.Visible && form.Controls.OfType<WebView2>().Single().Visible);
        Assert.False(form.Controls.OfType<Label>().Single().Visible);
    }

    [Fact]
    public void MissingAppFolderShowsAnErrorAndCloses()
    {
        string app = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app");
        // The folder is moved aside only around Start. The finally block moves it back even if
        // Start throws, so later tests still find it.
        Directory.Move(app, app + "-away");
        try { Start(); }
        finally { Directory.Move(app + "-away", app); }
        Assert.StartsWith("The \"app\" folder was not found", box);
        Assert.True(form.IsDisposed);
    }

    [Fact]
    public void UserDataFolderThatCannotBeMadeShowsAnErrorAndCloses()
    {
        // Mono's LocalApplicationData is XDG_DATA_HOME; a file there keeps the folder from being made.
        string file = Path.GetTempFileName(), old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // A file path is used where a folder is expected, so the user data folder cannot be
        // created under it.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", file);
        try { Start(); }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", old); File.Delete(file); }
        Assert.StartsWith("Microsoft Edge WebView2 Runtime is required", box);
        Assert.True(form.IsDisposed);
    }

    private string Snap(CoreWebView2 core, string name, string base64)
    {
        // Clearing the buffer first means only the reply to this one message is returned. Trim
        // drops the trailing newline.
        output.GetStringBuilder().Clear();
        core.ActAsPage("postMessage snap|" + name + "|" + base64);
        return output.ToString().Trim();
    }

    [Fact]
    public void SnapSavesThePictureAndTellsThePage()
    {
        CoreWebView2 core = Start();
        // The reply is "saved|" followed by the path, so skipping six characters leaves the path.
        // The slash in the name comes back as a dash in the file name.
        string path = Snap(core, "heart/left", "AQ==").Substring(6);
        try
        {
            Assert.EndsWith("/Norritro Anatomy Atlas/heart-left.png", path);
            // A name that ends with ".png" keeps it as it is, and the second picture overwrites the first.
            Assert.Equal("saved|" + path, Snap(core, "heart/left.png", "AgM="));
            Assert.Equal(new byte[] { 2, 3 }, File.ReadAllBytes(path));
        }
        finally { File.Delete(path); }
        // A snap with no data part shows no error box.
        core.ActAsPage("postMessage snap|heart");
        Assert.Null(box);
        // Data that is not valid base64 sends nothing to the page and shows an error box.
        Assert.Equal("", Snap(core, "heart", "not base64!"));
        Assert.StartsWith("The picture could not be saved.", box);
    }

    [Fact]
    public void OpenShowsOnlyFilesInsideThePicturesFolderInExplorer()
    {
        // An Explorer first on PATH records what it is asked to select.
        string bin = Directory.CreateDirectory(Path.GetTempPath() + "atlas-explorer").FullName, log = bin + "/log";
        // The script writes its arguments to the log file.
        File.WriteAllText(bin + "/explorer.exe", "#!/bin/sh\necho \"$*\" > " + log + "\n");
        Process.Start("chmod", "+x " + bin + "/explorer.exe").WaitForExit();
        // Any old log is deleted so only calls made in this test count.
        File.Delete(log);
        string path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        CoreWebView2 core = Start();
        // The sibling folder's name is the pictures folder's name plus "2", so a bare
        // string-prefix check would accept it.
        string picture = Snap(core, "heart", "AQ==").Substring(6), sibling = Path.GetDirectoryName(picture) + "2";
        File.WriteAllText(Directory.CreateDirectory(sibling).FullName + "/heart.png", "");
        try
        {
            core.ActAsPage("postMessage open|" + sibling + "/heart.png");
            // After the ".." step this resolves to the sibling folder, so it must be refused too.
            core.ActAsPage("postMessage open|" + Path.GetDirectoryName(picture) + "/../" + Path.GetFileName(sibling) + "/heart.png");
            // This gives a wrongly started Explorer time to write the log.
            Thread.Sleep(500);
            Assert.False(File.Exists(log));
            core.ActAsPage("postMessage open|" + picture);
            // Polls for up to 100 × 50 ms, which is five seconds.
            for (int i = 0; i < 100 && !(File.Exists(log) && new FileInfo(log).Length > 0); i++) Thread.Sleep(50);
            Assert.Equal("/select," + picture, File.ReadAllText(log).Trim());
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            File.Delete(picture);
            Directory.Delete(sibling, true);
        }
    }

    [Fact]
    public void FullScreenFollowsThePageAndF11()
    {
        CoreWebView2 core = Start();
        core.ActAsPage("requestFullscreen");
        Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
        core.ActAsPage("exitFullscreen");
        Assert.Equal(FormBorderStyle.Sizable, form.FormBorderStyle);
        // A key message carrying F11 is passed through PreProcessMessage, the way a key press
        // reaches the form.
        Message f11 = Message.Create(form.Handle, 0x100, (IntPtr)Keys.F11, IntPtr.Zero);
        Assert.True(form.PreProcessMessage(ref f11));
        Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
    }

    [Fact]
    public void NewWindowsAreNotOpened()
    {
        Start().ActAsPage("window.open https://atlas.local/index.html");
        // Empty output means nothing at all was posted to the page.
        Assert.Equal("", output.ToString());
    }

    [Fact]
    public void TitleFollowsThePage()
    {
        CoreWebView2 core = Start();
        // The title is cleared so the check proves that navigation set it.
        form.Text = "";
        core.Navigate("https://atlas.local/index.html");
        Assert.Equal("Riverton Sports College — Anatomy Atlas", form.Text);
    }
}
