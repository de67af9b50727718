/*
 * End-to-end tests of the service client and the app's windows, run against a local SnapServer on
 * a free loopback port, each with its own temp data folder. Accounts are made through
 * Api.Register. The TrayApp flows start either from a hotkey message fed to the host window or
 * from setting the trigger event, and OnOverlay and PickInOverlay act on the overlay the app
 * opens. Private fields and methods are reached by reflection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Runs against the web service stand-in (stubs/SnapServer.cs), started for each test.
public class ServiceTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder and server.
    /// </summary>
    private readonly string data = Path.Combine(Path.GetTempPath(), "snap-" + Guid.NewGuid().ToString("N"));
    private readonly HttpListener server;

    public ServiceTests()
    {
        int port = FreePort();
        server = SnapServer.Start(port, data);
        // The server reads only the action query value, so the path in this URL is not checked.
        Environment.SetEnvironmentVariable("SNAP_API_URL", "http://127.0.0.1:" + port + "/snap/api.php");
    }

    public void Dispose()
    {
        server.Stop();
        // Removes the uploaded files and token files together with the folder.
        Directory.Delete(data, true);
    }

    private static int FreePort()
    {
        // Port 0 lets the system pick a free port, which is then released so the server can bind
        // it.
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    private static Config Register(string name)
    {
        Dictionary<string, object> r = Api.Register(name);
        // Builds the login from the username and token the server returned.
        return new Config { Username = Api.Str(r, "username", ""), Token = Api.Str(r, "token", ""), OpenBrowser = false };
    }

    private static object Field(object o, string name)
    {
        // Finds only private instance fields declared on the object's own class.
        return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    private static void HotKey(TrayApp app)
    {
        HostForm host = (HostForm)Field(app, "host");
        // Feeds a hotkey message with wParam 1 straight to the host's WndProc, so a capture starts
        // without real key presses.
        typeof(HostForm).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(host, new object[] { Message.Create(host.Handle, Native.WM_HOTKEY, (IntPtr)1, IntPtr.Zero) });
    }

    // Acts on the next overlay that opens.
    private static void OnOverlay(Action<OverlayForm> act)
    {
        System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 100 };
        t.Tick += delegate
        {
            OverlayForm ov = Application.OpenForms.OfType<OverlayForm>().FirstOrDefault();
            if (ov == null || !ov.Visible) return;
            // Ticks arrive on the UI thread while a message loop runs. The timer is disposed
            // before act so that it acts only once.
            t.Dispose();
            act(ov);
        };
        t.Start();
    }

    // Picks a region in the next overlay and presses one of its buttons.
    private static void PickInOverlay(string button)
    {
        OnOverlay(ov =>
        {
            Ui.Mouse(ov, "OnMouseDown", 10, 20);
            // A press at (10,20) and a release at (74,68) select 64 x 48 pixels, the size the
            // uploaded image is checked for.
            Ui.Mouse(ov, "OnMouseUp", 74, 68);
            Ui.Click(ov, button);
        });
    }

    [Fact]
    public void RegisterUploadStatusAndDeleteAll()
    {
        Config login = Register("carol");
        byte[] jpeg = { 0xFF, 0xD8, 1, 2, 3, 0xFF, 0xD9 };
        Dictionary<string, object> up = Api.Upload(login, jpeg, "image/jpeg");
        // Seven bytes are far below the 100 MB folder limit, so nothing is pruned.
        Assert.Equal(0, Api.Num(up, "pruned"));
        Assert.Equal(jpeg, new WebClient().DownloadData(Api.Str(up, "url", null)));
        Dictionary<string, object> st = Api.Status(login);
        Assert.Equal(1, Api.Num(st, "count"));
        // used is the byte total of the folder, here those seven bytes.
        Assert.Equal(jpeg.Length, Api.Num(st, "used"));
        Assert.Equal(1, Api.Num(Api.DeleteAll(login), "deleted"));
        Assert.Equal(0, Api.Num(Api.Status(login), "count"));
    }

    [Fact]
    public void ServiceErrorsBecomeApiExceptions()
    {
        Register("carol");
        // The server answers 409 for a name that is already registered.
        ApiException taken = Assert.Throws<ApiException>(() => Api.Register("carol"));
        Assert.Contains("already taken", taken.Message);
        ApiException wrong = Assert.Throws<ApiException>(() => Api.Status(new Config { Username = "carol", Token = "wrong" }));
        // A wrong token gets a 401 from the server.
        Assert.Equal(401, wrong.Status);

        // A server that answers with a web page instead of JSON.
        int port = FreePort();
        HttpListener page = new HttpListener();
        page.Prefixes.Add("http://127.0.0.1:" + port + "/");
        page.Start();
        ThreadPool.QueueUserWorkItem(delegate
        {
            HttpListenerContext ctx = page.GetContext();
            byte[] body = Encoding.UTF8.GetBytes("<html>Bad gateway</html>");
            ctx.Response.StatusCode = 502;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        });
        // Points the client at the page server for the rest of this test; the next test's
        // constructor sets the URL again.
        Environment.SetEnvironmentVariable("SNAP_API_URL", "http://127.0.0.1:" + port + "/api.php");
        // The page server answers a single request, with HTML and status 502.
        ApiException bad = Assert.Throws<ApiException>(() => Api.Status(new Config { Username = "carol", Token = "x" }));
        page.Stop();
        Assert.StartsWith("Unexpected answer", bad.Message);
        Assert.Equal(502, bad.Status);
    }

    [Fact]
    public void SignUpRefusesABadNameThenCreatesTheAccount()
    {
        using (UsernameForm form = new UsernameForm(true, null))
        {
            bool refused = false;
            form.Shown += delegate
            {
                TextBox name = Ui.Find<TextBox>(form, t => true);
                // Refused because a name must start with a-z or 0-9 and be at least three
                // characters long.
                name.Text = "_x";
                Ui.Click(form, "Create my folder");
                refused = Ui.Find<Label>(form, l => l.Text.StartsWith("Usernames must")) != null;
                name.Text = "Erin";
                Ui.Click(form, "Create my folder");
            };
            Assert.Equal(DialogResult.OK, form.ShowDialog());
            Assert.True(refused);
            // The server accepts only lowercase names, and the test expects the typed name back in
            // lowercase.
            Assert.Equal("erin", form.CreatedUser);
            // Throws unless the created user and token are valid on the server.
            Api.Status(new Config { Username = form.CreatedUser, Token = form.CreatedToken });
        }
    }

    [Fact]
    public void PreferencesShowStorageRecordAKeyAndSaveIt()
    {
        Config cfg = Register("frank");
        Api.Upload(cfg, new byte[] { 1, 2, 3 }, "image/jpeg");
        uint triedMods = 0;
        Keys triedKey = Keys.None;
        bool storageShown = false;
        using (PrefsForm prefs = new PrefsForm(cfg, (m, k) => { triedMods = m; triedKey = k; return true; }))
        {
            prefs.Shown += delegate
            {
                // Three bytes round to 0.0 MB, and 100 MB matches the server's limit of 104857600
                // bytes.
                storageShown = Ui.Pump(() => Ui.Find<Label>(prefs, l => l.Text == "0.0 MB of 100 MB used  (1 screenshot)") != null, 10000);
                HotkeyBox box = Ui.Find<HotkeyBox>(prefs, b => true);
                // Sends Ctrl+Alt+S as a key-down message (0x100) straight to the box's
                // ProcessCmdKey.
                typeof(HotkeyBox).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(box,
                    new object[] { Message.Create(box.Handle, 0x100, (IntPtr)Keys.S, IntPtr.Zero), Keys.Control | Keys.Alt | Keys.S });
                Ui.Click(prefs, "Save");
            };
            Assert.Equal(DialogResult.OK, prefs.ShowDialog());
        }
        Assert.True(storageShown);
        // The delegate handed to PrefsForm recorded the modifiers and key it was asked to try, and
        // reported success.
        Assert.Equal(Native.MOD_CONTROL | Native.MOD_ALT, triedMods);
        Assert.Equal(Keys.S, triedKey);
        // Reloading shows that Save stored the new hotkey.
        Config saved = Config.Load();
        Assert.Equal(Native.MOD_CONTROL | Native.MOD_ALT, saved.HotMods);
        Assert.Equal(Keys.S, saved.HotKey);
    }

    [Fact]
    public void HotkeyScreenshotIsUploadedAndItsLinkCopied()
    {
        Config cfg = Register("dave");
        using (EventWaitHandle trigger = new EventWaitHandle(false, EventResetMode.AutoReset))
        using (TrayApp app = new TrayApp(cfg, trigger, false))
        {
            // Cleared first, so the wait ends only when the new link arrives.
            Clipboard.Clear();
            PickInOverlay("Upload");
            HotKey(app);
            Assert.True(Ui.Pump(() => Clipboard.ContainsText(), 15000));
            string url = Clipboard.GetText();
            // The link points into the registered user's folder.
            Assert.Contains("/dave/", url);
            using (Image shot = Image.FromStream(new MemoryStream(new WebClient().DownloadData(url))))
                Assert.Equal(new Size(64, 48), shot.Size);
        }
    }

    [Fact]
    public void SecondStartTriggersACaptureThatEscapeCancels()
    {
        Config cfg = Register("gina");
        using (EventWaitHandle trigger = new EventWaitHandle(false, EventResetMode.AutoReset))
        using (TrayApp app = new TrayApp(cfg, trigger, false))
        {
            bool overlayOpened = false;
            OnOverlay(ov =>
            {
                overlayOpened = true;
                Ui.Raise(ov, "ProcessDialogKey", Keys.Escape);
            });
            // Setting the shared event stands for a second start of the program.
            trigger.Set();
            Assert.True(Ui.Pump(() => overlayOpened && Application.OpenForms.OfType<OverlayForm>().Count() == 0, 10000));
            Ui.Pump(() => false, 500);
            // Nothing was uploaded after the cancelled capture.
            Assert.Equal(0, Api.Num(Api.Status(cfg), "count"));
        }
    }

    [Fact]
    public void ExitCancelsARecordingAndRemovesTheIcon()
    {
        Config cfg = Register("hugo");
        using (EventWaitHandle trigger = new EventWaitHandle(false, EventResetMode.AutoReset))
        using (TrayApp app = new TrayApp(cfg, trigger, false))
        {
            PickInOverlay("Record");
            HotKey(app);
            Recorder rec = (Recorder)Field(app, "recorder");
            Process ffmpeg = (Process)Field(rec, "ffmpeg");
            string file = (string)Field(rec, "file");
            // Waits until ffmpeg has created its output file.
            Assert.True(Ui.Pump(() => File.Exists(file), 10000));
            // Exiting is expected to kill ffmpeg, delete the partial file and hide the tray icon.
            app.ExitThread();
            Assert.True(ffmpeg.HasExited);
            Assert.False(File.Exists(file));
            Assert.False(((NotifyIcon)Field(app, "tray")).Visible);
            // Finished would clear the recorder; a cancelled recording raises none.
            Ui.Pump(() => false, 500);
            Assert.NotNull(Field(app, "recorder"));
        }
    }
}
