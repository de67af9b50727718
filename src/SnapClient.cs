/*
 * A Windows tray program for a screenshot service: this code covers its settings, autostart entry,
 * web API calls, hotkey rules and entry, dialog helpers and startup. Settings live in an INI-style
 * file under the user's AppData folder, with the token encrypted through DPAPI for the current
 * user. Every API call is an HTTP POST whose JSON answer must be an object with "ok" set to true;
 * otherwise an ApiException carries the server's error text and HTTP status. Main allows one
 * instance through a named mutex; a second launch only signals a named event and exits. On first
 * start it signs the user in before the tray loop runs, and HostForm turns WM_HOTKEY messages into
 * an event.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

// =================================================================
//  Win32
// =================================================================
internal static class Native
{
    /// <summary>
    /// SetLastError lets a caller read the Win32 error through Marshal.GetLastWin32Error when
    /// registration fails, for example because the combination is already taken.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    [DllImport("user32.dll")]
    public static extern bool SetProcessDPIAware();

    [DllImport("user32.dll")]
    public static extern bool SetProcessDpiAwarenessContext(IntPtr value);

    [DllImport("user32.dll")]
    public static extern bool AllowSetForegroundWindow(int dwProcessId);

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    public static extern short GetKeyState(int nVirtKey);

    /// <summary>
    /// Modifier bit flags that are OR-ed together; Config.HotMods stores this combined value, so
    /// Ctrl+Alt is saved as 3.
    /// </summary>
    public const uint MOD_ALT = 0x1;
    public const uint MOD_CONTROL = 0x2;
    public const uint MOD_SHIFT = 0x4;
    public const uint MOD_WIN = 0x8;
    public const uint MOD_NOREPEAT = 0x4000;
    /// <summary>
    /// The message HostForm.WndProc watches for when a registered hotkey is pressed.
    /// </summary>
    public const int WM_HOTKEY = 0x0312;
    public const int WM_DPICHANGED = 0x02E0;

    // Per-monitor DPI awareness (Windows 10 1703+), plain DPI awareness as fallback,
    // so the tray program never works with scaled (virtualized) coordinates.
    public static void EnableDpiAwareness()
    {
        try
        {
            // A false return means the context was rejected, and the catch covers systems without
            // this function; both cases fall through to the older SetProcessDPIAware call.
            if (SetProcessDpiAwarenessContext(new IntPtr(-4))) return;
        }
        catch (EntryPointNotFoundException) { }
        try { SetProcessDPIAware(); }
        catch { }
    }

    public static bool WinKeyDown()
    {
        // The high bit (0x8000) of GetKeyState is set while the key is down, and either Windows
        // key counts. Record needs this because WinForms key data carries no Win modifier.
        return (GetKeyState((int)Keys.LWin) & 0x8000) != 0
            || (GetKeyState((int)Keys.RWin) & 0x8000) != 0;
    }
}

// =================================================================
//  Settings
// =================================================================
internal class Config
{
    /// <summary>
    /// Username and Token together form the login; SignedIn requires both to be non-empty, and Load
    /// clears a username left without a token.
    /// </summary>
    public string Username = "";
    public string Token = "";
    /// <summary>
    /// HotMods 0 with Keys.Snapshot means plain Print Screen, which is also the value Load falls
    /// back to when the stored pair fails Hotkeys.IsValid.
    /// </summary>
    public uint HotMods = 0;
    public Keys HotKey = Keys.Snapshot;
    public bool OpenBrowser = true;

    /// <summary>
    /// Extra entropy passed to DPAPI; Protect and Unprotect must use the same bytes, or stored
    /// tokens can no longer be decrypted and the user ends up signed out.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TinkerSnap.v2");

    private static string Folder
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TinkerSnap"); }
    }

    private static string FilePath
    {
        get { return Path.Combine(Folder, "settings.ini"); }
    }

    public bool SignedIn
    {
        get { return Username.Length > 0 && Token.Length > 0; }
    }

    public string FolderUrl
    {
        get { return "https://welrinix.example/" + Username + "/"; }
    }

    /// <summary>
    /// Returns a Config holding only the credentials, with the other fields at their defaults;
    /// Api.Call reads just Username and Token from its login argument.
    /// </summary>
    public Config CopyLogin()
    {
        return new Config { Username = Username, Token = Token };
    }

    /// <summary>
    /// Reads key=value lines, with keys trimmed and matched case-insensitively. Unknown keys are
    /// ignored and a later duplicate overrides an earlier one. An exception stops reading but keeps
    /// the values already parsed, and the checks after the loop still run.
    /// </summary>
    public static Config Load()
    {
        Config c = new Config();
        try
        {
            if (!File.Exists(FilePath)) return c;
            foreach (string raw in File.ReadAllLines(FilePath, Encoding.UTF8))
            {
                int eq = raw.IndexOf('=');
                // Skips lines with no '=' and lines that begin with '=', since both would give an
                // empty key.
                if (eq <= 0) continue;
                string key = raw.Substring(0, eq).Trim().ToLowerInvariant();
                string value = raw.Substring(eq + 1).Trim();
                switch (key)
                {
                    case "username": c.Username = value; break;
                    // A token that cannot be decrypted comes back empty, and the check after the
                    // loop then clears the username as well.
                    case "token": c.Token = Unprotect(value); break;
                    case "hotkey_mods":
                        uint m;
                        if (uint.TryParse(value, out m)) c.HotMods = m;
                        break;
                    case "hotkey_key":
                        int k;
                        // Any integer is cast to Keys without a range check; the IsValid test
                        // below catches values that make no usable hotkey.
                        if (int.TryParse(value, out k)) c.HotKey = (Keys)k;
                        break;
                    // Any value other than "0", including an empty one, turns the browser option
                    // on.
                    case "open_browser": c.OpenBrowser = (value != "0"); break;
                }
            }
        }
        catch { }
        if (c.Token.Length == 0) c.Username = ""; // a name without its key is useless
        // For example, a stored Shift+A (mods 4, key A) fails validation because Shift alone does
        // not count, so the hotkey resets to plain Print Screen.
        if (!Hotkeys.IsValid(c.HotMods, c.HotKey))
        {
            c.HotMods = 0;
            c.HotKey = Keys.Snapshot;
        }
        return c;
    }

    /// <summary>
    /// Rewrites the whole file each time. I/O exceptions are not caught here, and the first-run
    /// caller in Main swallows them.
    /// </summary>
    public void Save()
    {
        Directory.CreateDirectory(Folder);
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("username=" + Username);
        sb.AppendLine("token=" + Protect(Token));
        // Stored as decimal numbers: Ctrl+Shift+S becomes hotkey_mods=6 and hotkey_key=83.
        sb.AppendLine("hotkey_mods=" + HotMods);
        sb.AppendLine("hotkey_key=" + (int)HotKey);
        sb.AppendLine("open_browser=" + (OpenBrowser ? "1" : "0"));
        File.WriteAllText(FilePath, sb.ToString(), Encoding.UTF8);
    }

    /// <summary>
    /// With CurrentUser scope only the same Windows user can decrypt the result; an empty token is
    /// written as an empty value rather than encrypted.
    /// </summary>
    private static string Protect(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(s), Entropy,
                                            DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(data);
    }

    /// <summary>
    /// Bad Base64, data from another user or a changed entropy all end in the catch and yield an
    /// empty string.
    /// </summary>
    private static string Unprotect(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        try
        {
            byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(s), Entropy,
                                                  DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }
        catch { return ""; }
    }
}

// =================================================================
//  Start with Windows
// =================================================================
internal static class Autostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string OldValueName = "Tinker Snap";
    private const string ValueName = "welrinix.online";

    /// <summary>
    /// Checks only the current value name, so an entry still under the old name counts as off until
    /// MoveOldEntry has run.
    /// </summary>
    public static bool IsEnabled()
    {
        try
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey))
                return key != null && key.GetValue(ValueName) != null;
        }
        catch { return false; }
    }

    // Moves the autostart entry an older Tinker Snap version left behind.
    public static void MoveOldEntry()
    {
        try
        {
            // The key is opened writable; when the old value is missing, nothing is changed and no
            // new entry is created.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, true))
            {
                if (key == null || key.GetValue(OldValueName) == null) return;
                key.DeleteValue(OldValueName, false);
                // The path is quoted so an install folder containing spaces still starts correctly
                // from the Run key.
                key.SetValue(ValueName, "\"" + Application.ExecutablePath + "\"");
            }
        }
        catch { }
    }

    /// <summary>
    /// Turning on rewrites the value with the current executable path. Turning off passes false to
    /// DeleteValue, so a missing value does not throw; other registry errors are swallowed.
    /// </summary>
    public static void Set(bool on)
    {
        try
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (on)
                    key.SetValue(ValueName, "\"" + Application.ExecutablePath + "\"");
                else
                    key.DeleteValue(ValueName, false);
            }
        }
        catch { }
    }
}

// =================================================================
//  Talking to welrinix.online
// =================================================================
internal class ApiException : Exception
{
    /// <summary>
    /// HTTP status of the failed call, or 0 when no response was received at all.
    /// </summary>
    public readonly int Status;
    public ApiException(string message, int status) : base(message)
    {
        Status = status;
    }
}

internal static class Api
{
    static Api()
    {
        // ORs TLS 1.2 into the enabled protocols without removing any that were already allowed,
        // before any request is made.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
    }

    public static Dictionary<string, object> Register(string username)
    {
        // EscapeDataString keeps characters such as '&' or '=' in the username from breaking the
        // form body.
        return Call("register", "username=" + Uri.EscapeDataString(username), null, null, null);
    }

    public static Dictionary<string, object> Upload(Config login, byte[] data, string contentType)
    {
        return Call("upload", null, data, login, contentType);
    }

    public static Dictionary<string, object> Status(Config login)
    {
        return Call("status", null, null, login, null);
    }

    public static Dictionary<string, object> DeleteAll(Config login)
    {
        return Call("deleteall", null, null, login, null);
    }

    /// <summary>
    /// Builds one POST per call to the endpoint with the action in the query string. A body is sent
    /// raw with its content type; otherwise the form string is URL-encoded. The result is the
    /// parsed JSON object, and every failure path ends in an ApiException.
    /// </summary>
    private static Dictionary<string, object> Call(string action, string form,
                                                   byte[] body, Config login, string contentType)
    {
        // The SNAP_API_URL environment variable, when set, replaces the built-in endpoint for
        // every action.
        string url = Environment.GetEnvironmentVariable("SNAP_API_URL") ?? "https://snap-api.example/snap/api.php";
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url + "?action=" + action);
        req.Method = "POST";
        req.UserAgent = "welrinix.online/2.1";
        // Bodies above 2,000,000 bytes get 180 seconds instead of 30 to connect and get a
        // response; a 3 MB screenshot therefore uses 180000 ms.
        req.Timeout = (body != null && body.Length > 2000000) ? 180000 : 30000;
        req.ReadWriteTimeout = 120000;
        if (login != null)
        {
            // Credentials travel in headers on every call made with a login; Register passes no
            // login, so it sends none.
            req.Headers["X-Snap-User"] = login.Username;
            req.Headers["X-Snap-Token"] = login.Token;
        }
        byte[] postData;
        if (body != null)
        {
            // Uploads without an explicit content type are labelled image/jpeg.
            req.ContentType = contentType ?? "image/jpeg";
            postData = body;
        }
        else
        {
            req.ContentType = "application/x-www-form-urlencoded";
            postData = Encoding.UTF8.GetBytes(form ?? "");
        }
        req.ContentLength = postData.Length;

        string json;
        int code;
        try
        {
            using (Stream stream = req.GetRequestStream())
                stream.Write(postData, 0, postData.Length);
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            {
                code = (int)resp.StatusCode;
                json = ReadAll(resp);
            }
        }
        catch (WebException ex)
        {
            // A WebException with a response means a non-success HTTP status; its body is still
            // read because the server may explain the error in JSON.
            HttpWebResponse resp = ex.Response as HttpWebResponse;
            if (resp == null)
                throw new ApiException("Could not reach welrinix.online (" + ex.Message + ")", 0);
            using (resp)
            {
                code = (int)resp.StatusCode;
                json = ReadAll(resp);
            }
        }

        Dictionary<string, object> obj = null;
        try { obj = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>; }
        catch { }
        if (obj == null)
            throw new ApiException("Unexpected answer from welrinix.online (HTTP " + code + ").", code);
        object okV;
        // "ok" must be a real JSON boolean true; a missing key, a string "true" or the number 1
        // all count as failure, and the "error" field becomes the message.
        if (!obj.TryGetValue("ok", out okV) || !(okV is bool) || !((bool)okV))
            throw new ApiException(Str(obj, "error", "Unknown error from welrinix.online."), code);
        return obj;
    }

    private static string ReadAll(HttpWebResponse resp)
    {
        using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            return reader.ReadToEnd();
    }

    /// <summary>
    /// Returns the fallback for a null dictionary, a missing key or a JSON null; any other value is
    /// turned into text with Convert.ToString.
    /// </summary>
    public static string Str(Dictionary<string, object> d, string key, string fallback)
    {
        object v;
        if (d == null || !d.TryGetValue(key, out v) || v == null) return fallback;
        return Convert.ToString(v);
    }

    /// <summary>
    /// Missing, null or non-numeric values give 0, so "12" becomes 12 but "abc" becomes 0.
    /// </summary>
    public static long Num(Dictionary<string, object> d, string key)
    {
        object v;
        if (d == null || !d.TryGetValue(key, out v) || v == null) return 0;
        try { return Convert.ToInt64(v); }
        catch { return 0; }
    }
}

// =================================================================
//  Hotkeys
// =================================================================
internal static class Hotkeys
{
    // "Ctrl+Alt+S", "Print Screen" and so on, for messages and settings.
    public static string Text(uint mods, Keys key)
    {
        // Modifiers always appear in the order Ctrl, Alt, Shift, Win, whatever their bit values,
        // so mods 6 with key S reads "Ctrl+Shift+S".
        StringBuilder sb = new StringBuilder();
        if ((mods & Native.MOD_CONTROL) != 0) sb.Append("Ctrl+");
        if ((mods & Native.MOD_ALT) != 0) sb.Append("Alt+");
        if ((mods & Native.MOD_SHIFT) != 0) sb.Append("Shift+");
        if ((mods & Native.MOD_WIN) != 0) sb.Append("Win+");
        sb.Append(KeyName(key));
        return sb.ToString();
    }

    public static string ModsText(uint mods)
    {
        // Formats the modifiers with Keys.None, whose name is "None", then cuts those four letters
        // off, so mods 2 gives "Ctrl+".
        string t = Text(mods, Keys.None);
        return t.EndsWith("None") ? t.Substring(0, t.Length - 4) : t;
    }

    public static string KeyName(Keys k)
    {
        switch (k)
        {
            case Keys.Snapshot: return "Print Screen";
            case Keys.Pause: return "Pause";
            case Keys.Scroll: return "Scroll Lock";
            case Keys.Prior: return "Page Up";
            case Keys.Next: return "Page Down";
            case Keys.Return: return "Enter";
            case Keys.Oemtilde: return "`";
            case Keys.OemMinus: return "-";
            case Keys.Oemplus: return "=";
            case Keys.OemOpenBrackets: return "[";
            case Keys.OemCloseBrackets: return "]";
            case Keys.OemPipe: return "\\";
            case Keys.OemSemicolon: return ";";
            case Keys.OemQuotes: return "'";
            case Keys.Oemcomma: return ",";
            case Keys.OemPeriod: return ".";
            case Keys.OemQuestion: return "/";
        }
        // Top-row digits show as the bare digit (D7 gives "7") and keypad digits as "Num 3"; any
        // other key falls back to its enum name, such as "F5" or "A".
        if (k >= Keys.D0 && k <= Keys.D9) return ((int)k - (int)Keys.D0).ToString();
        if (k >= Keys.NumPad0 && k <= Keys.NumPad9) return "Num " + ((int)k - (int)Keys.NumPad0);
        return k.ToString();
    }

    public static bool IsModifierKey(Keys k)
    {
        return k == Keys.ShiftKey || k == Keys.ControlKey || k == Keys.Menu
            || k == Keys.LShiftKey || k == Keys.RShiftKey
            || k == Keys.LControlKey || k == Keys.RControlKey
            || k == Keys.LMenu || k == Keys.RMenu
            || k == Keys.LWin || k == Keys.RWin;
    }

    // Keys the system can hand out without any modifier.
    public static bool AllowedAlone(Keys k)
    {
        // Allows Print Screen, Pause, Scroll Lock and F1 through F24 as hotkeys with no modifier
        // or with Shift only.
        return k == Keys.Snapshot || k == Keys.Pause || k == Keys.Scroll
            || (k >= Keys.F1 && k <= Keys.F24);
    }

    public static bool IsValid(uint mods, Keys key)
    {
        // Keys.None and modifier keys on their own are never valid.
        if (key == Keys.None || IsModifierKey(key)) return false;
        // Ctrl, Alt or Win makes any other key valid, but Shift does not, so Shift+A fails while
        // Shift+F5 passes.
        if ((mods & (Native.MOD_CONTROL | Native.MOD_ALT | Native.MOD_WIN)) != 0) return true;
        return AllowedAlone(key);
    }

    public static string ConflictMessage(uint mods, Keys key)
    {
        // Only plain Print Screen gets the advice about the Windows setting; every other
        // combination gets the generic text.
        if (key == Keys.Snapshot && mods == 0)
            return "Windows is already using the Print Screen key.\n\n"
                 + "Turn off \"Use the Print screen key to open screen capture\" in Windows Settings "
                 + "(Accessibility > Keyboard), or choose another key in Preferences "
                 + "(right-click the tray icon).";
        return Text(mods, key) + " is already used by Windows or another program.\n\n"
             + "Choose another key in Preferences (right-click the tray icon).";
    }
}

// =================================================================
//  Key field (captures the key that is pressed)
// =================================================================
internal class HotkeyBox : TextBox
{
    /// <summary>
    /// The last complete combination; a preview shown while only modifiers are held does not change
    /// these two fields.
    /// </summary>
    public uint Mods;
    public Keys Key;

    public event EventHandler HotkeyChanged;

    public HotkeyBox()
    {
        // Read-only with shortcuts off, so typing, pasting and the edit context menu cannot change
        // the text; only SetHotkey and the preview in Record write it.
        ReadOnly = true;
        BackColor = SystemColors.Window;
        ShortcutsEnabled = false;
        Cursor = Cursors.Arrow;
        TextAlign = HorizontalAlignment.Center;
    }

    public void SetHotkey(uint mods, Keys key)
    {
        Mods = mods;
        Key = key;
        Text = Hotkeys.Text(mods, key);
        if (HotkeyChanged != null) HotkeyChanged(this, EventArgs.Empty);
    }

    /// <summary>
    /// Claims every key as input, so navigation keys reach this control instead of moving focus.
    /// </summary>
    protected override bool IsInputKey(Keys keyData)
    {
        return true; // also Tab, arrows and Enter reach our handlers
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        const int WM_KEYDOWN = 0x100;
        const int WM_SYSKEYDOWN = 0x104;
        // WM_SYSKEYDOWN is included because Alt combinations arrive as system key messages.
        if (msg.Msg == WM_KEYDOWN || msg.Msg == WM_SYSKEYDOWN)
        {
            // Tab, Shift+Tab, Enter and Escape pass through so the dialog can still move focus,
            // accept and cancel; as a result these four cannot be recorded, while Ctrl+Tab can.
            if (keyData != Keys.Tab && keyData != (Keys.Shift | Keys.Tab)
                && keyData != Keys.Return && keyData != Keys.Escape)
            {
                Record(keyData);
                return true;
            }
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    // Print Screen never arrives as a keydown for us, so record it on key-up.
    protected override void OnKeyUp(KeyEventArgs e)
    {
        // Releasing a modifier without a main key redraws the stored hotkey, replacing the
        // "Ctrl+..." preview.
        if (e.KeyCode == Keys.Snapshot)
            Record(Keys.Snapshot | e.Modifiers);
        else if (Hotkeys.IsModifierKey(e.KeyCode))
            Text = Hotkeys.Text(Mods, Key);
        // Marks the key-up handled; the base OnKeyUp is not called, so KeyUp subscribers get no
        // event from this control.
        e.Handled = true;
    }

    private void Record(Keys keyData)
    {
        // Masks off the modifier bits to get the bare key; the Win state is read separately
        // because keyData never contains it.
        Keys k = keyData & Keys.KeyCode;
        uint m = 0;
        if ((keyData & Keys.Control) != 0) m |= Native.MOD_CONTROL;
        if ((keyData & Keys.Alt) != 0) m |= Native.MOD_ALT;
        if ((keyData & Keys.Shift) != 0) m |= Native.MOD_SHIFT;
        if (Native.WinKeyDown()) m |= Native.MOD_WIN;
        // With only modifiers down, for example Ctrl and Alt, the text shows "Ctrl+Alt+..." and
        // Mods and Key keep their old values.
        if (Hotkeys.IsModifierKey(k))
        {
            Text = Hotkeys.ModsText(m) + "...";
            return;
        }
        // No validity check happens here; the stored pair can still fail Hotkeys.IsValid.
        SetHotkey(m, k);
    }
}

// =================================================================
//  Forms
// =================================================================
internal static class UI
{
    public static readonly Font Font = new Font("Segoe UI", 9);
    public static readonly Font Bold = new Font("Segoe UI", 9, FontStyle.Bold);
    public static readonly Font Big = new Font("Segoe UI", 13, FontStyle.Bold);
    public static readonly Color Lilac = Color.FromArgb(150, 90, 200);
    public static readonly Color Accent = Color.FromArgb(196, 140, 240);

    private static float scale = -1;

    /// <summary>
    /// Scales a 96-DPI pixel value by the screen DPI, read once and cached for the life of the
    /// process: at 144 DPI the factor is 1.5 and S(18) returns 27.
    /// </summary>
    public static int S(int px)
    {
        if (scale < 0)
        {
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                scale = g.DpiX / 96f;
        }
        return (int)Math.Round(px * scale);
    }

    private static byte[] iconBytes;

    /// <summary>
    /// Loads the embedded "snap.ico" resource once and caches its bytes; when the resource is
    /// missing, null is returned and nothing is cached.
    /// </summary>
    private static byte[] IconBytes()
    {
        if (iconBytes == null)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("snap.ico"))
            {
                if (s == null) return null;
                MemoryStream ms = new MemoryStream();
                s.CopyTo(ms);
                iconBytes = ms.ToArray();
            }
        }
        return iconBytes;
    }

    public static Icon AppIcon()
    {
        byte[] data = IconBytes();
        // Each call builds a new Icon from a new stream, and the fallback is a clone, so the
        // caller owns the result and may dispose it.
        return data != null ? new Icon(new MemoryStream(data)) : (Icon)SystemIcons.Application.Clone();
    }

    public static Icon AppIcon(int size)
    {
        byte[] data = IconBytes();
        // The size overload asks the icon for the image closest to size by size pixels.
        return data != null ? new Icon(new MemoryStream(data), size, size) : (Icon)SystemIcons.Application.Clone();
    }

    public static void SetupDialog(Form f, string title)
    {
        f.Text = title;
        f.Font = Font;
        f.Icon = AppIcon();
        f.FormBorderStyle = FormBorderStyle.FixedDialog;
        f.MaximizeBox = false;
        f.MinimizeBox = false;
        f.StartPosition = FormStartPosition.CenterScreen;
        f.AutoSize = true;
        f.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        // Automatic scaling is off because every size is already passed through S; scaling again
        // would enlarge the dialogs twice.
        f.AutoScaleMode = AutoScaleMode.None;
    }

    public static TableLayoutPanel Column()
    {
        return new TableLayoutPanel
        {
            ColumnCount = 1,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(S(18), S(14), S(18), S(14))
        };
    }

    public static Label Text(string text, int width)
    {
        return new Label
        {
            AutoSize = true,
            MaximumSize = new Size(width, 0),
            Text = text,
            Margin = new Padding(0, 0, 0, S(8))
        };
    }

    public static Label Heading(string text, int width, Font font)
    {
        Label l = Text(text, width);
        l.Font = font;
        l.ForeColor = Lilac;
        l.Margin = new Padding(0, S(4), 0, S(6));
        return l;
    }

    public static Label Notice(string text, int width)
    {
        // The width is reduced by S(20) to make room for the 10-pixel padding on each side, so the
        // padded label fits the same width.
        Label l = Text(text, width - S(20));
        l.BackColor = Color.FromArgb(255, 244, 214);
        l.ForeColor = Color.FromArgb(90, 60, 0);
        l.Padding = new Padding(S(10));
        l.Margin = new Padding(0, S(4), 0, S(10));
        return l;
    }

    public static Button Button(string text)
    {
        // Width follows the text, padded on both sides of the caption.
        return new Button
        {
            Text = text,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(S(8), S(2), S(8), S(2)),
            MinimumSize = new Size(S(84), 0),
            UseMnemonic = false
        };
    }

    public static FlowLayoutPanel ButtonRow(int width, params Control[] buttons)
    {
        FlowLayoutPanel row = new FlowLayoutPanel();
        // Right to left puts the first button passed on the far right; the minimum width keeps the
        // row as wide as the content so the buttons line up on the right edge.
        row.FlowDirection = FlowDirection.RightToLeft;
        row.AutoSize = true;
        row.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        row.MinimumSize = new Size(width, 0);
        row.Margin = new Padding(0, S(6), 0, 0);
        row.WrapContents = false;
        foreach (Control b in buttons) row.Controls.Add(b);
        return row;
    }

    public static string FormatMB(long bytes)
    {
        // Uses 1048576 bytes per MB and invariant formatting, so 1572864 always shows as "1.5 MB"
        // with a period.
        return (bytes / 1048576.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " MB";
    }

    // A MessageBox that is always in front: owned by an invisible topmost window placed
    // off screen, so the box can never get lost behind other windows.
    public static DialogResult Message(string text, string title, MessageBoxButtons buttons,
                                       MessageBoxIcon icon, MessageBoxDefaultButton def)
    {
        // The owner form is disposed once the message box closes, because the return leaves the
        // using block.
        using (Form owner = new Form())
        {
            owner.ShowInTaskbar = false;
            owner.FormBorderStyle = FormBorderStyle.None;
            owner.StartPosition = FormStartPosition.Manual;
            owner.Location = new Point(-32000, -32000);
            owner.Size = new Size(1, 1);
            owner.TopMost = true;
            owner.Show();
            owner.Activate();
            return MessageBox.Show(owner, text, title, buttons, icon, def);
        }
    }
}

// =================================================================
//  Main program
// =================================================================
internal static class Program
{
    /// <summary>
    /// Names of system-wide kernel objects; every instance must use the same names to find the
    /// running one.
    /// </summary>
    private const string MutexName = "TinkerSnapPublic_SingleInstance";
    private const string TriggerName = "TinkerSnapPublic_Trigger";

    [STAThread]
    private static void Main()
    {
        // Set before any window or Graphics object exists, so DPI values such as the factor in
        // UI.S are read unscaled.
        Native.EnableDpiAwareness();

        bool createdNew;
        using (new Mutex(true, MutexName, out createdNew))
        {
            if (!createdNew)
            {
                // Already running: the tray program takes the snapshot.
                try
                {
                    // Lets the running instance bring its windows to the front after being
                    // signalled, since this process currently owns the user's input.
                    Native.AllowSetForegroundWindow(-1);
                    EventWaitHandle running = EventWaitHandle.OpenExisting(TriggerName);
                    // Wakes the running instance; any failure, for example the event not existing
                    // yet, is ignored and this process just exits.
                    running.Set();
                }
                catch { }
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Autostart.MoveOldEntry();

            Config config = Config.Load();

            bool firstRun = !config.SignedIn;
            if (firstRun)
            {
                // First start: the username is chosen right here and the account is
                // created at once, so the program is usable without visiting the website.
                using (UsernameForm form = new UsernameForm(true, null))
                {
                    // Cancelling the first-run dialog ends the program without saving settings or
                    // adding an autostart entry.
                    if (form.ShowDialog() != DialogResult.OK) return;
                    config.Username = form.CreatedUser;
                    config.Token = form.CreatedToken;
                }
                // A failed save is ignored; the credentials stay in memory for this session, and
                // the account will be asked for again next start.
                try { config.Save(); } catch { }
                Autostart.Set(true);
            }
            else if (Autostart.IsEnabled())
            {
                // Rewrites the Run entry each start so it points to wherever the executable now
                // lives.
                Autostart.Set(true);
            }

            // Auto-reset means each Set releases exactly one wait. Both the event and the mutex
            // stay held until Application.Run returns, so later launches keep finding this
            // instance.
            using (EventWaitHandle trigger = new EventWaitHandle(false, EventResetMode.AutoReset, TriggerName))
            using (TrayApp app = new TrayApp(config, trigger, firstRun))
                Application.Run(app);
        }
    }
}

// Invisible window that receives the global hotkey.
internal class HostForm : Form
{
    /// <summary>
    /// Raised for every WM_HOTKEY message, whatever hotkey id it carries.
    /// </summary>
    public event EventHandler HotKeyPressed;

    public HostForm()
    {
        ShowInTaskbar = false;
        FormBorderStyle = FormBorderStyle.None;
        // Zero opacity and the forced-hidden SetVisibleCore keep this window from ever showing,
        // even if Show is called.
        Opacity = 0;
        // Forces the window handle to exist without showing the form, so hotkeys can be registered
        // against it at once.
        CreateHandle();
    }

    protected override void SetVisibleCore(bool value)
    {
        base.SetVisibleCore(false);
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == Native.WM_HOTKEY)
        {
            if (HotKeyPressed != null) HotKeyPressed(this, EventArgs.Empty);
            // The hotkey message is consumed here and not passed on to the base window procedure.
            return;
        }
        base.WndProc(ref m);
    }
}
