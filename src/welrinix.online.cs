/*
 * Runs a Windows tray app that captures a screen region when the global hotkey, a left click on
 * the tray icon or a signal from another process arrives, then uploads it as a JPEG (or a recorded
 * MP4) and copies the returned link to the clipboard. TrayApp owns a hidden HostForm that receives
 * the hotkey, and a background thread that waits on an EventWaitHandle and hands each signal to
 * the UI thread through BeginInvoke. Capturing, selecting and editing run on the UI thread.
 * Network calls run on background threads with a login copied from Config, and their results come
 * back through OnUi. UsernameForm registers a username and returns the user and token. PrefsForm
 * edits the key and options, and it claims a new hotkey through a callback into TrayApp, which
 * releases its own key while that dialog is open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

// Tray app: hotkey -> region select -> JPEG upload -> copy link.
internal class TrayApp : ApplicationContext {
    /// <summary>
    /// The one id used both to register and to unregister, so at most one global hotkey is held at
    /// a time.
    /// </summary>
    private const int HotKeyId = 1;

    private readonly Config cfg;
    private readonly HostForm host;        // hidden window that owns the hotkey and receives triggers
    private readonly NotifyIcon tray;
    private readonly Icon trayIcon;
    private readonly ToolStripMenuItem shotItem;
    private readonly ToolStripMenuItem deleteItem;
    /// <summary>
    /// Shared with other instances; TriggerLoop blocks on it, and each signal it receives starts
    /// one capture.
    /// </summary>
    private readonly EventWaitHandle trigger;
    private PrefsForm prefs;
    private Recorder recorder;
    /// <summary>
    /// Set while the overlay or editor dialog runs its own modal message loop, so a hotkey or tray
    /// click arriving then is ignored rather than starting a second capture.
    /// </summary>
    private bool capturing;
    /// <summary>
    /// Records whether the registration is currently held; UnregisterHotkey only calls the native
    /// API when this is true.
    /// </summary>
    private bool hotKeyOk;

    public TrayApp(Config cfg, EventWaitHandle trigger, bool firstRun) {
        this.cfg = cfg;
        this.trigger = trigger;

        host = new HostForm();
        host.HotKeyPressed += delegate { StartCapture(); };

        trayIcon = UI.AppIcon(SystemInformation.SmallIconSize.Width);

        var menu = new ContextMenuStrip();
        shotItem = new ToolStripMenuItem("Take screenshot", null, delegate { StartCapture(); });
        shotItem.Font = new Font(shotItem.Font, FontStyle.Bold);
        menu.Items.Add(shotItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Preferences...", null, delegate { OpenPrefs(); });
        deleteItem = new ToolStripMenuItem("Delete all my screenshots...", null, delegate { DeleteAll(); });
        menu.Items.Add(deleteItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, delegate { ExitThread(); });

        tray = new NotifyIcon();
        tray.Icon = trayIcon;
        tray.ContextMenuStrip = menu;
        tray.MouseClick += delegate(object s, MouseEventArgs e) {
            if (e.Button == MouseButtons.Left) StartCapture();
        };
        tray.Visible = true;

        ApplyHotkey(true);       // try the configured key, warn on conflict

        // The welcome balloon is shown only on first run and only if registration succeeded, so it
        // never advertises a key that does not work.
        if (firstRun && hotKeyOk)
            tray.ShowBalloonTip(6000, "You're all set, " + cfg.Username + "!",
                "Press " + Hotkeys.Text(cfg.HotMods, cfg.HotKey) + " to take a screenshot. Right-click the lilac camera icon for Preferences.",
                ToolTipIcon.Info);

        // wake-up path for later instances: thread -> UI thread
        var th = new Thread(TriggerLoop);
        // A background thread does not keep the process alive after the message loop ends.
        th.IsBackground = true;
        th.Start();
    }

    // ---------------- global hotkey ----------------

    private bool RegisterHotkey(uint mods, Keys key) {
        // Releases any key held under HotKeyId before claiming the new one, so hotKeyOk reflects
        // only the latest attempt.
        UnregisterHotkey();
        // MOD_NOREPEAT keeps a held key from spamming captures.
        hotKeyOk = Native.RegisterHotKey(host.Handle, HotKeyId, mods | Native.MOD_NOREPEAT, (uint)key);
        return hotKeyOk;
    }

    private void UnregisterHotkey() {
        if (hotKeyOk) {
            Native.UnregisterHotKey(host.Handle, HotKeyId);
            hotKeyOk = false;
        }
    }

    // Registers the configured key; warns if it is taken.
    private void ApplyHotkey(bool warnOnFail) {
        // On failure no key is registered at all; the labels are refreshed either way, so the menu
        // and tooltip still show the configured combination.
        if (!RegisterHotkey(cfg.HotMods, cfg.HotKey)) {
            if (warnOnFail)
                tray.ShowBalloonTip(10000, "welrinix.online - key not available",
                    Hotkeys.ConflictMessage(cfg.HotMods, cfg.HotKey).Replace("\n\n", " "), ToolTipIcon.Warning);
        }
        UpdateLabels();
    }

    private void UpdateLabels() {
        string key = Hotkeys.Text(cfg.HotMods, cfg.HotKey);
        shotItem.Text = "Take screenshot (" + key + ")";
        string tip = "welrinix.online - " + cfg.Username + " - " + key;
        // NotifyIcon text is capped at 63 characters, and longer text is rejected, so a long
        // username is cut off here.
        tray.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;
    }

    // ---------------- triggers from other instances / UI handoff ----------------

    private void TriggerLoop() {
        while (true) {
            // An exception from WaitOne, for example when the handle is disposed, ends the loop
            // and the thread.
            try { trigger.WaitOne(); } catch { return; }
            OnUi(delegate { StartCapture(); });
        }
    }

    private void OnUi(MethodInvoker action) {
        // Posts the action without waiting; failures such as a destroyed host handle during exit
        // are swallowed.
        try { host.BeginInvoke(action); } catch { }
    }

    // ---------------- capture ----------------

    private void StartCapture() {
        // During a recording, every capture trigger (hotkey, tray click or another instance) stops
        // the recorder instead of starting a capture.
        if (recorder != null) { recorder.Stop(); return; }   // hotkey doubles as the stop key
        if (capturing) return;
        capturing = true;
        Bitmap full = null;
        try {
            // The virtual screen spans all monitors, and its Left/Top can be negative. For
            // example, with a 1920-wide monitor left of the primary, vs.X is -1920, while the
            // bitmap still starts at 0,0.
            Rectangle vs = SystemInformation.VirtualScreen;
            full = new Bitmap(vs.Width, vs.Height, PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(full)) {
                g.CopyFromScreen(vs.Left, vs.Top, 0, 0, vs.Size, CopyPixelOperation.SourceCopy);
            }
            Rectangle sel = Rectangle.Empty;
            bool markup = false;       // 'Edit' in the overlay: edit this screenshot
            bool record = false;       // 'Record' in the overlay: video of the picked region
            using (OverlayForm ov = new OverlayForm(full, vs, UI.Accent)) {
                ov.ShowDialog();
                // Selection stays Rectangle.Empty unless the overlay reports Ok, so a cancel falls
                // into the size check below.
                if (ov.Ok) { sel = ov.Selection; markup = ov.EditRequested; record = ov.RecordRequested; }
            }
            // Any selection narrower or shorter than 2 pixels counts as cancelled.
            if (sel.Width < 2 || sel.Height < 2) {
                full.Dispose();
                capturing = false;
                return;
            }

            if (record) {
                // Video: drop the full capture, pass the area in real screen
                // coordinates, and let the recorder handle it.
                full.Dispose();
                full = null;
                capturing = false;
                // Areas under 16 pixels on a side are dropped silently for video.
                if (sel.Width < 16 || sel.Height < 16) return;
                // Converts bitmap coordinates back to screen coordinates. For example, a selection
                // at X 100 with vs.X -1920 records from screen X -1820.
                StartRecording(new Rectangle(sel.X + vs.X, sel.Y + vs.Y, sel.Width, sel.Height));
                return;
            }

            // The crop is made 24-bit, without alpha, before JPEG encoding.
            Bitmap shot = new Bitmap(sel.Width, sel.Height, PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(shot)) {
                g.DrawImage(full, new Rectangle(0, 0, sel.Width, sel.Height), sel, GraphicsUnit.Pixel);
            }
            full.Dispose();
            full = null;

            if (markup) {              // 'Edit' in the overlay: mark it up before it goes anywhere
                using (EditorForm ed = new EditorForm(shot, UI.Accent)) {
                    // The edited image is kept only if the editor returned OK with a non-null
                    // Result. The original shot is disposed in both cases, and the editor's bitmap
                    // is owned from here on.
                    bool done = ed.ShowDialog() == DialogResult.OK && ed.Result != null;
                    Bitmap marked = done ? ed.Result : null;
                    shot.Dispose();
                    shot = marked;
                }
                if (shot == null) { capturing = false; return; }   // closed without uploading
            }

            byte[] jpeg;
            // The using block disposes the shot, whichever bitmap it ends up being, once it has
            // been encoded.
            using (Bitmap b = shot) {
                using (MemoryStream ms = new MemoryStream()) {
                    b.Save(ms, ImageFormat.Jpeg);
                    jpeg = ms.ToArray();
                }
            }

            // Cleared before the upload starts, so a new capture can begin while the previous
            // image is still uploading.
            capturing = false;
            // The upload thread works only with this login copy taken on the UI thread and never
            // reads cfg itself.
            Config login = cfg.CopyLogin();
            Thread th = new Thread(delegate() { Upload(login, jpeg, "image/jpeg"); });
            th.IsBackground = true;
            th.Start();
        } catch (Exception ex) {
            // Any failure along the way releases the full-screen bitmap if it is still held and
            // reports the message in a balloon.
            if (full != null) full.Dispose();
            capturing = false;
            tray.ShowBalloonTip(5000, "welrinix.online - error", ex.Message, ToolTipIcon.Error);
        }
    }

    // ---------------- video recording ----------------

    private void StartRecording(Rectangle area) {
        recorder = new Recorder(area, UI.Accent, host);
        // Runs when the recording ends. Clearing recorder lets the next trigger start a fresh
        // capture, and UpdateLabels restores the tooltip changed below.
        recorder.Finished += delegate(string file, string error) {
            recorder = null;
            UpdateLabels();
            if (error != null) {
                tray.ShowBalloonTip(10000, "Recording failed", error, ToolTipIcon.Error);
            } else if (file != null) {
                tray.ShowBalloonTip(2000, "welrinix.online", "Uploading the video...", ToolTipIcon.Info);
                Config login = cfg.CopyLogin();
                Thread th = new Thread(delegate() {
                    byte[] data = null;
                    // The temporary file is read and then deleted whether or not the read worked.
                    // A failed read is reported through UploadDone on the UI thread.
                    try { data = File.ReadAllBytes(file); } catch { }
                    try { File.Delete(file); } catch { }
                    if (data == null) OnUi(delegate { UploadDone(null, 0, "Could not read the recorded video."); });
                    else Upload(login, data, "video/mp4");
                });
                th.IsBackground = true;
                th.Start();
            }
        };
        // This tooltip stays until Finished or a failed Start calls UpdateLabels.
        tray.Text = "welrinix.online - recording (press the key again to stop)";
        try {
            // If Start throws, recorder is cleared so the next hotkey press does not try to stop a
            // recorder that never ran.
            recorder.Start();
        } catch (Exception ex) {
            recorder = null;
            UpdateLabels();
            tray.ShowBalloonTip(8000, "Recording failed", ex.Message, ToolTipIcon.Error);
        }
    }

    /// <summary>
    /// Runs on a worker thread and always ends by passing url, pruned and error to UploadDone. A
    /// response without a url is treated as an error even if the call succeeded.
    /// </summary>
    private void Upload(Config login, byte[] data, string contentType) {
        string url = null;
        string error = null;
        long pruned = 0;
        try {
            Dictionary<string, object> resp = Api.Upload(login, data, contentType);
            url = Api.Str(resp, "url", null);
            pruned = Api.Num(resp, "pruned");
            if (url == null) error = "Unexpected answer from welrinix.online.";
        } catch (Exception ex) {
            error = ex.Message;
        }
        OnUi(delegate { UploadDone(url, pruned, error); });
    }

    /// <summary>
    /// Runs on the UI thread, which the clipboard and the balloon need.
    /// </summary>
    private void UploadDone(string url, long pruned, string error) {
        if (error != null) {
            tray.ShowBalloonTip(8000, "Upload failed", error, ToolTipIcon.Error);
            return;
        }
        // The clipboard can be held by another process, so setting it is tried up to five times
        // with 50 ms pauses, blocking the UI for at most about 250 ms. If every attempt fails, the
        // link is still shown in the balloon.
        for (int i = 0; i < 5; i++) {
            try { Clipboard.SetText(url); break; } catch { Thread.Sleep(50); }
        }
        if (cfg.OpenBrowser) {
            // Starting a URL opens it with the default handler; failures to launch are ignored.
            try { Process.Start(url); } catch { }
        }
        string msg = url + "  (link copied)";
        // The server's count of screenshots it removed to stay within the folder limit is shown
        // only when above zero, with singular or plural wording.
        if (pruned > 0)
            msg += "\nYour folder was over 100 MB, so " + pruned + (pruned == 1 ? " old screenshot was" : " old screenshots were")
                 + " deleted.";
        tray.ShowBalloonTip(3000, "Uploaded to welrinix.online", msg, ToolTipIcon.Info);
    }

    // ---------------- account / preferences ----------------

    private void DeleteAll() {
        // Button2 makes No the default, so pressing Enter does not delete anything.
        DialogResult ok = UI.Message(
            "This permanently deletes every screenshot in your folder:\n\n    " + cfg.FolderUrl + "\n\n"
          + "Links you have shared will stop working. This can't be undone.\n\nDelete them all?",
            "Delete all my screenshots", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
        if (ok != DialogResult.Yes) return;

        // Disabled until the answer arrives, so the request cannot be sent twice at once.
        deleteItem.Enabled = false;
        Config login = cfg.CopyLogin();
        Thread th = new Thread(delegate() {
            string error = null;
            long deleted = 0;
            try { deleted = Api.Num(Api.DeleteAll(login), "deleted"); }
            catch (Exception ex) { error = ex.Message; }
            OnUi(delegate {
                deleteItem.Enabled = true;
                if (error != null)
                    tray.ShowBalloonTip(8000, "Delete failed", error, ToolTipIcon.Error);
                else
                    tray.ShowBalloonTip(3000, "welrinix.online", "Deleted " + deleted + (deleted == 1 ? " screenshot." : " screenshots."), ToolTipIcon.Info);
                // If Preferences is open, its storage figures are reloaded after the delete.
                if (prefs != null) prefs.RefreshAccount();
            });
        });
        th.IsBackground = true;
        th.Start();
    }

    private void OpenPrefs() {
        // Only one Preferences window exists at a time; a second request brings the existing one
        // to the front.
        if (prefs != null) { prefs.Activate(); return; }
        // A hotkey combo may be deliberately unchanged (e.g. its conflict has been
        // resolved); keeping it registered while the dialog is open would make
        // Save report a 'conflict' with ourselves. Free it, and re-register (or
        // replace the choice) when the dialog closes.
        UnregisterHotkey();
        // RegisterHotkey is passed as the dialog's tryHotkey, so a successful Save leaves the new
        // combination registered here.
        prefs = new PrefsForm(cfg, RegisterHotkey);
        prefs.FormClosed += delegate {
            bool saved = prefs.DialogResult == DialogResult.OK;
            prefs.Dispose();
            prefs = null;
            // After a Save the new key is already registered, so only the labels change. After
            // Cancel or close, the configured key is registered again, with a warning if it is
            // taken.
            if (saved) UpdateLabels(); else ApplyHotkey(true);
        };
        prefs.Show();
        prefs.Activate();
    }

    // ---------------- lifetime ----------------

    protected override void ExitThreadCore() {
        // An active recording is cancelled rather than stopped, and an open Preferences dialog is
        // closed, before the hotkey is released.
        if (recorder != null) recorder.Cancel();
        if (prefs != null) prefs.Close();
        UnregisterHotkey();
        tray.Visible = false;
        base.ExitThreadCore();
    }

    protected override void Dispose(bool disposing) {
        if (disposing) {
            tray.Dispose();
            trayIcon.Dispose();
            host.Dispose();
        }
        base.Dispose(disposing);
    }
}

// ---------------- dialogs ----------------

internal class UsernameForm : Form {
    private readonly TextBox nameBox;
    private readonly Label preview;
    private readonly Label status;
    private readonly Button okBtn;
    private readonly Button cancelBtn;
    private bool busy;

    /// <summary>
    /// Empty until the server accepts a name; the caller reads these only after an OK result.
    /// </summary>
    public string CreatedUser = "";     // the login handed out
    public string CreatedToken = "";

    public UsernameForm(bool firstRun, string currentUser) {
        UI.SetupDialog(this, firstRun ? "Welcome to welrinix.online" : "Change username");
        ShowInTaskbar = true;           // first-run dialog is its own task, not the tray menu
        // On first run the dialog is kept above other windows.
        TopMost = firstRun;

        int w = UI.S(430);
        TableLayoutPanel p = UI.Column();

        if (firstRun) {
            p.Controls.Add(UI.Heading("Welcome to welrinix.online!", w, UI.Big));
            p.Controls.Add(UI.Text(
                "Press Print Screen, pick part of your screen, and it is uploaded to welrinix.online"
              + " with the link copied for you.\n\n" +
                "First, choose a username. Your screenshots get their own folder at welrinix.online/username/.", w));
        } else {
            p.Controls.Add(UI.Text(
                "Choose a new username. A new folder will be created for it on welrinix.online.\n\n" +
                "Your current folder (welrinix.online/" + currentUser + "/) and its screenshots stay online, but "
                + "welrinix.online can't manage them after the change. Use \"Delete all my screenshots\" first if you want them gone.", w));
        }

        Label lab = UI.Text("Username", w);
        lab.Font = UI.Bold;
        lab.Margin = new Padding(0, UI.S(4), 0, UI.S(3));
        p.Controls.Add(lab);

        nameBox = new TextBox();
        nameBox.Width = w;
        // Matches the 24-character upper bound that Create enforces with its pattern.
        nameBox.MaxLength = 24;
        nameBox.Margin = new Padding(0, 0, 0, UI.S(3));
        p.Controls.Add(nameBox);

        preview = UI.Text("3-24 characters: a-z, 0-9, - and _", w);
        preview.ForeColor = SystemColors.GrayText;
        p.Controls.Add(preview);

        p.Controls.Add(UI.Notice(
            "Storage limit: your folder can hold 100 MB, which is roughly 500"
          + " screenshots. When it goes over, the oldest screenshots are deleted automatically to make room, "
          + "and their links stop working.\n\n" +
            "Your screenshots are public: anyone who has a link can see that picture.", w));

        status = UI.Text("", w);
        status.Font = UI.Bold;
        p.Controls.Add(status);

        okBtn = UI.Button("Create my folder");
        cancelBtn = UI.Button(firstRun ? "Quit" : "Cancel");
        cancelBtn.DialogResult = DialogResult.Cancel;
        p.Controls.Add(UI.ButtonRow(w, cancelBtn, okBtn));
        AcceptButton = okBtn;
        CancelButton = cancelBtn;

        Controls.Add(p);

        nameBox.TextChanged += delegate {
            // Normalised the same way as in Create, so the preview shows the name that will
            // actually be sent.
            string n = nameBox.Text.Trim().ToLowerInvariant();
            preview.Text = n.Length == 0 ? "3-24 characters: a-z, 0-9, - and _"
                                         : "Your screenshots will be at https://welrinix.online/" + n + "/";
            status.Text = "";
        };
        okBtn.Click += delegate { Create(); };
        // The dialog cannot be closed while a registration request is pending.
        FormClosing += delegate(object s, FormClosingEventArgs e) { if (busy) e.Cancel = true; };
        Shown += delegate { Activate(); nameBox.Focus(); };
    }

    private void ShowStatus(string text, bool error) {
        status.ForeColor = error ? Color.FromArgb(190, 30, 30) : UI.Lilac;
        status.Text = text;
    }

    private void SetBusy(bool on) {
        busy = on;
        nameBox.Enabled = !on;
        okBtn.Enabled = !on;
        cancelBtn.Enabled = !on;
        UseWaitCursor = on;
    }

    private void Create() {
        string user = nameBox.Text.Trim().ToLowerInvariant();
        // One letter or digit followed by 2 to 23 of a-z, 0-9, '_' or '-', giving 3 to 24
        // characters. For example, "ab" and "_abc" fail, while "a-b" passes.
        if (!Regex.IsMatch(user, "^[a-z0-9][a-z0-9_-]{2,23}$")) {
            ShowStatus("Usernames must be 3-24 characters long and use only a-z, 0-9, - and _ (starting with a letter or number).", true);
            nameBox.Focus();
            return;
        }

        SetBusy(true);
        ShowStatus("Checking welrinix.online/" + user + "/ ...", false);

        Thread th = new Thread(delegate() {
            string error = null;
            string token = "";
            string name = user;
            try {
                // The server's spelling of the username is taken when present, otherwise the typed
                // one. An empty token counts as failure.
                Dictionary<string, object> resp = Api.Register(user);
                token = Api.Str(resp, "token", "");
                name = Api.Str(resp, "username", user);
                if (token.Length == 0) error = "Unexpected answer from welrinix.online.";
            } catch (Exception ex) {
                error = ex.Message;
            }
            // Results go back to the UI thread; if the form's handle is gone, BeginInvoke throws
            // and that is ignored.
            try { this.BeginInvoke(new MethodInvoker(delegate { Done(name, token, error); })); } catch { }
        });
        th.IsBackground = true;
        th.Start();
    }

    private void Done(string name, string token, string error) {
        SetBusy(false);
        if (error != null) {
            ShowStatus(error, true);
            nameBox.Focus();
            nameBox.SelectAll();
            return;
        }
        CreatedUser = name;
        CreatedToken = token;
        // Setting DialogResult ends ShowDialog with OK for the caller, which then reads
        // CreatedUser and CreatedToken.
        DialogResult = DialogResult.OK;
        Close();
    }
}

internal class PrefsForm : Form {
    private readonly Config cfg;
    private readonly Func<uint, Keys, bool> tryHotkey;
    private readonly Label userLabel;
    private readonly Label usageLabel;
    private readonly HotkeyBox hotBox;
    private readonly Label hotHint;
    private readonly CheckBox openBox;
    private readonly CheckBox startBox;
    /// <summary>
    /// Each refresh takes a new number, and only the answer that carries the latest number is
    /// shown.
    /// </summary>
    private int usageRequest;   // ignores answers from an older refresh

    public PrefsForm(Config cfg, Func<uint, Keys, bool> tryHotkey) {
        this.cfg = cfg;
        this.tryHotkey = tryHotkey;   // registers a combo, false if it is taken
        UI.SetupDialog(this, "welrinix.online Preferences");
        ShowInTaskbar = true;

        int w = UI.S(400);
        TableLayoutPanel p = UI.Column();

        p.Controls.Add(UI.Heading("Your folder", w, UI.Bold));
        userLabel = UI.Text("", w);
        p.Controls.Add(userLabel);
        usageLabel = UI.Text("", w);
        usageLabel.ForeColor = SystemColors.GrayText;
        p.Controls.Add(usageLabel);
        Button changeUserBtn = UI.Button("Change username...");
        changeUserBtn.Margin = new Padding(0, 0, 0, UI.S(10));
        p.Controls.Add(changeUserBtn);

        p.Controls.Add(UI.Heading("Screenshot key", w, UI.Bold));
        p.Controls.Add(UI.Text("Click the box and press the key or key combination you want to use.", w));
        FlowLayoutPanel row = new FlowLayoutPanel();
        row.AutoSize = true;
        row.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        row.WrapContents = false;
        row.Margin = new Padding(0, 0, 0, UI.S(3));
        hotBox = new HotkeyBox();
        hotBox.Width = UI.S(220);
        hotBox.Margin = new Padding(0, UI.S(2), UI.S(8), 0);
        Button psBtn = UI.Button("Use Print Screen");
        psBtn.Margin = new Padding(0);
        row.Controls.Add(hotBox);
        row.Controls.Add(psBtn);
        p.Controls.Add(row);
        hotHint = UI.Text("", w);
        p.Controls.Add(hotHint);

        p.Controls.Add(UI.Heading("Options", w, UI.Bold));
        openBox = new CheckBox();
        openBox.Text = "Open each screenshot in my browser after uploading";
        openBox.AutoSize = true;
        openBox.Checked = cfg.OpenBrowser;
        p.Controls.Add(openBox);
        startBox = new CheckBox();
        startBox.Text = "Start welrinix.online when Windows starts";
        startBox.AutoSize = true;
        startBox.Checked = Autostart.IsEnabled();
        startBox.Margin = new Padding(3, 3, 3, UI.S(8));
        p.Controls.Add(startBox);

        Button saveBtn = UI.Button("Save");
        Button cancelBtn = UI.Button("Cancel");
        cancelBtn.DialogResult = DialogResult.Cancel;
        p.Controls.Add(UI.ButtonRow(w, cancelBtn, saveBtn));
        AcceptButton = saveBtn;
        CancelButton = cancelBtn;

        Controls.Add(p);

        hotBox.HotkeyChanged += delegate { UpdateHint(); };
        hotBox.SetHotkey(cfg.HotMods, cfg.HotKey);
        // Print Screen with no modifiers; focus goes back to the box so the user can still change
        // it.
        psBtn.Click += delegate { hotBox.SetHotkey(0, Keys.Snapshot); hotBox.Focus(); };
        changeUserBtn.Click += delegate { ChangeUsername(); };
        saveBtn.Click += delegate { Save(); };

        RefreshAccount();
    }

    private void UpdateHint() {
        if (Hotkeys.IsValid(hotBox.Mods, hotBox.Key)) {
            hotHint.ForeColor = SystemColors.GrayText;
            hotHint.Text = "Tip: Print Screen, an F-key, or a combination with Ctrl, Alt or Win all work.";
        } else {
            hotHint.ForeColor = Color.FromArgb(190, 30, 30);
            hotHint.Text = "That key can't be used on its own. Use Print Screen, an F-key, or add Ctrl, Alt or Win.";
        }
    }

    // Fetched live each time the dialog opens (and after deleting everything).
    public void RefreshAccount() {
        userLabel.Text = "Signed in as " + cfg.Username + "\n" + cfg.FolderUrl;
        usageLabel.Text = "Checking storage...";
        // For example, two quick refreshes take numbers 1 and 2; if the answer for 1 arrives last,
        // it is dropped because usageRequest is already 2.
        int request = ++usageRequest;
        Config login = cfg.CopyLogin();
        Thread th = new Thread(delegate() {
            string text;
            try {
                Dictionary<string, object> st = Api.Status(login);
                long count = Api.Num(st, "count");
                text = UI.FormatMB(Api.Num(st, "used")) + " of 100 MB used  ("
                      + count + (count == 1 ? " screenshot)" : " screenshots)");
            } catch (Exception ex) {
                text = "Could not check storage: " + ex.Message;
            }
            try {
                this.BeginInvoke(new MethodInvoker(delegate {
                    // Also skipped if the dialog was closed and disposed while the request was
                    // running.
                    if (request == usageRequest && !IsDisposed) usageLabel.Text = text;
                }));
            } catch { }
        });
        th.IsBackground = true;
        th.Start();
    }

    private void ChangeUsername() {
        using (UsernameForm f = new UsernameForm(false, cfg.Username)) {
            // Only an OK result changes the login. It is saved at once with write errors ignored,
            // and then the folder display is refreshed.
            if (f.ShowDialog(this) != DialogResult.OK) return;
            cfg.Username = f.CreatedUser;
            cfg.Token = f.CreatedToken;
            try { cfg.Save(); } catch { }
        }
        RefreshAccount();
    }

    private void Save() {
        // An invalid combination is never tried for registration; the hint turns red and the
        // dialog stays open.
        if (!Hotkeys.IsValid(hotBox.Mods, hotBox.Key)) {
            UpdateHint();
            hotBox.Focus();
            return;
        }
        // This registers the combination in TrayApp. If it is taken, nothing is saved, and TrayApp
        // holds no key until the dialog closes and re-registers the stored one.
        if (!tryHotkey(hotBox.Mods, hotBox.Key)) {
            MessageBox.Show(this, Hotkeys.ConflictMessage(hotBox.Mods, hotBox.Key),
                "Key not available", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            hotBox.Focus();
            return;
        }
        cfg.HotMods = hotBox.Mods;
        cfg.HotKey = hotBox.Key;
        cfg.OpenBrowser = openBox.Checked;
        // A failed write is reported, but the dialog still closes as saved, and the in-memory
        // settings stay in effect.
        try { cfg.Save(); } catch (Exception ex) {
            MessageBox.Show(this, "Could not save settings: " + ex.Message, "welrinix.online", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        // Autostart is applied from the checkbox on every successful Save, even if writing the
        // config failed.
        Autostart.Set(startBox.Checked);
        DialogResult = DialogResult.OK;
        Close();
    }
}
