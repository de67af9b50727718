/*
 * Tests settings storage, hotkey rules and the autostart registry entry against the real per-user
 * settings file and the current user's Run key, so each test changes actual machine state. Save
 * writes the file that Load then reads back.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class SettingsTests
{
    /// <summary>
    /// This is the path where the tests expect Config to keep its settings; the tests read and
    /// overwrite this file directly.
    /// </summary>
    private static readonly string SettingsFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TinkerSnap", "settings.ini");

    [Fact]
    public void SaveThenLoadKeepsLoginKeyAndOptionWithoutPlainToken()
    {
        new Config { Username = "alice", Token = "secret-token-1", HotMods = Native.MOD_CONTROL | Native.MOD_ALT,
                     HotKey = Keys.S, OpenBrowser = false }.Save();
        Config c = Config.Load();
        Assert.Equal("alice", c.Username);
        Assert.Equal("secret-token-1", c.Token);
        Assert.Equal(Native.MOD_CONTROL | Native.MOD_ALT, c.HotMods);
        Assert.Equal(Keys.S, c.HotKey);
        Assert.False(c.OpenBrowser);
        // The token must come back through Load while its plain text never appears in the stored
        // file.
        Assert.DoesNotContain("secret-token-1", File.ReadAllText(SettingsFile));
    }

    [Fact]
    public void BadTokenSignsOutAndUnusableKeyFallsBackToPrintScreen()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
        // The token line holds a value Load is expected to reject. The test then requires a
        // sign-out, an emptied username, and the stored hotkey pair replaced by Print Screen with
        // no modifiers.
        File.WriteAllText(SettingsFile, "username=alice\ntoken=bm90IHByb3RlY3RlZA==\nhotkey_mods=4\nhotkey_key=65\n");
        Config c = Config.Load();
        Assert.False(c.SignedIn);
        Assert.Equal("", c.Username);
        Assert.Equal(0u, c.HotMods);
        Assert.Equal(Keys.Snapshot, c.HotKey);
    }

    [Fact]
    public void HotkeyRules()
    {
        Assert.True(Hotkeys.IsValid(0, Keys.Snapshot));
        Assert.True(Hotkeys.IsValid(Native.MOD_SHIFT, Keys.F5));
        Assert.True(Hotkeys.IsValid(Native.MOD_CONTROL, Keys.A));
        // Letters pass with Ctrl but not alone or with Shift only, while Print Screen and F5 pass
        // without Ctrl. A modifier key cannot serve as the main key.
        Assert.False(Hotkeys.IsValid(0, Keys.A));
        Assert.False(Hotkeys.IsValid(Native.MOD_SHIFT, Keys.A));
        Assert.False(Hotkeys.IsValid(Native.MOD_CONTROL, Keys.ControlKey));
        Assert.Equal("Ctrl+Alt+Print Screen", Hotkeys.Text(Native.MOD_CONTROL | Native.MOD_ALT, Keys.Snapshot));
        Assert.Equal("Win+7", Hotkeys.Text(Native.MOD_WIN, Keys.D7));
        Assert.Equal("Num 3", Hotkeys.KeyName(Keys.NumPad3));
        // ModsText keeps a trailing plus so a key name can follow, as in Text's output.
        Assert.Equal("Ctrl+Shift+", Hotkeys.ModsText(Native.MOD_CONTROL | Native.MOD_SHIFT));
    }

    [Fact]
    public void AutostartSetsClearsAndMovesTheOldEntry()
    {
        const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        Autostart.Set(true);
        Assert.True(Autostart.IsEnabled());
        Autostart.Set(false);
        Assert.False(Autostart.IsEnabled());

        // Plants a value under the older name "Tinker Snap". MoveOldEntry must delete it and still
        // leave autostart enabled.
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(run))
            key.SetValue("Tinker Snap", "old.exe");
        Autostart.MoveOldEntry();
        Assert.True(Autostart.IsEnabled());
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(run))
            Assert.Null(key.GetValue("Tinker Snap"));
    }
}
