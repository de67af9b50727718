/*
 * Records a screen rectangle to a temporary mp4 by running ffmpeg with a screen grabber, and shows
 * an accent frame around the rectangle while it runs. Start launches the process and the frame.
 * Stop asks ffmpeg to finish; Cancel kills it and deletes the file. However the process ends,
 * Exited runs OnExited on a worker thread, which checks the file and, unless the recording was
 * cancelled, raises Finished through the host's BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

// =================================================================
//  Screen recording (ffmpeg)
// =================================================================
internal class Recorder
{
    private readonly Rectangle area;
    private readonly Color accent;
    private readonly HostForm host;
    private readonly List<Form> frame = new List<Form>();
    private Process ffmpeg;
    private string file;
    /// <summary>
    /// The last non-blank stderr line, written by the reader thread and read in OnExited.
    /// </summary>
    private string lastError;
    /// <summary>
    /// Set by Cancel before the kill, so that OnExited raises no Finished.
    /// </summary>
    private bool cancelled;

    // Raised on the host's UI thread once ffmpeg has ended: the file, or null and ffmpeg's error.
    public event Action<string, string> Finished;

    public Recorder(Rectangle area, Color accent, HostForm host)
    {
        // H.264 in yuv420p needs an even width and height.
        this.area = new Rectangle(area.X, area.Y, area.Width & ~1, area.Height & ~1);
        this.accent = accent;
        this.host = host;
    }

    public void Start()
    {
        file = Path.Combine(Path.GetTempPath(), "welrinix-" + Guid.NewGuid().ToString("N") + ".mp4");
        string size = area.Width + "x" + area.Height;
        string input;
        // gdigrab takes the offset as options, while x11grab takes it after the display name, as
        // DISPLAY+x,y.
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            input = "-f gdigrab -offset_x " + area.X + " -offset_y " + area.Y + " -video_size " + size + " -i desktop";
        else
            input = "-f x11grab -video_size " + size + " -i " + Environment.GetEnvironmentVariable("DISPLAY") + "+" + area.X + "," + area.Y;

        ProcessStartInfo psi = new ProcessStartInfo("ffmpeg",
            "-hide_banner -loglevel error -y -framerate 15 " + input
            + " -c:v libx264 -preset veryfast -pix_fmt yuv420p \"" + file + "\"");
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        // Redirected input lets Stop send q, and redirected error output feeds lastError.
        psi.RedirectStandardInput = true;
        psi.RedirectStandardError = true;
        // Exited only fires when EnableRaisingEvents is set.
        ffmpeg = new Process { StartInfo = psi, EnableRaisingEvents = true };
        ffmpeg.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e)
        {
            if (e.Data != null && e.Data.Trim().Length > 0) lastError = e.Data.Trim();
        };
        ffmpeg.Exited += delegate { OnExited(); };
        try
        {
            ffmpeg.Start();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Could not start ffmpeg (" + ex.Message + ").");
        }
        // Has to follow Start; from then on, stderr lines arrive through ErrorDataReceived.
        ffmpeg.BeginErrorReadLine();
        ShowFrame();
    }

    // Asks ffmpeg to finish the file; Finished follows when it has ended.
    public void Stop()
    {
        try
        {
            // q is ffmpeg's own quit key: it stops grabbing and finishes the mp4 before exiting. A
            // failed write, for example when ffmpeg has already ended, is ignored.
            ffmpeg.StandardInput.Write("q");
            ffmpeg.StandardInput.Flush();
        }
        catch { }
        HideFrame();
    }

    public void Cancel()
    {
        cancelled = true;
        // Waits up to five seconds for the process to end before the partial file is deleted.
        try { ffmpeg.Kill(); ffmpeg.WaitForExit(5000); } catch { }
        HideFrame();
        try { File.Delete(file); } catch { }
    }

    private void OnExited()
    {
        // Exited runs on a worker thread; wait for the last error line to be read.
        ffmpeg.WaitForExit();
        if (cancelled) return;
        // A missing or empty file counts as failure. The error is then ffmpeg's last stderr line
        // or, if there was none, its exit code.
        bool written = File.Exists(file) && new FileInfo(file).Length > 0;
        string error = written ? null : (lastError ?? "ffmpeg ended with code " + ffmpeg.ExitCode + ".");
        if (!written) { try { File.Delete(file); } catch { } }
        try
        {
            // If the host can no longer take the call, the exception is swallowed and Finished is
            // not raised.
            host.BeginInvoke(new MethodInvoker(delegate
            {
                HideFrame();
                if (Finished != null) Finished(written ? file : null, error);
            }));
        }
        catch { }
    }

    // A thin frame just outside the area, so it is not recorded.
    private void ShowFrame()
    {
        const int t = 2;
        Rectangle a = area;
        Rectangle[] sides =
        {
            new Rectangle(a.X - t, a.Y - t, a.Width + 2 * t, t),
            new Rectangle(a.X - t, a.Bottom, a.Width + 2 * t, t),
            new Rectangle(a.X - t, a.Y, t, a.Height),
            new Rectangle(a.Right, a.Y, t, a.Height)
        };
        foreach (Rectangle r in sides)
        {
            Form f = new Form();
            f.FormBorderStyle = FormBorderStyle.None;
            f.ShowInTaskbar = false;
            f.TopMost = true;
            f.StartPosition = FormStartPosition.Manual;
            f.BackColor = accent;
            f.MinimumSize = new Size(1, 1);
            f.Bounds = r;
            f.Show();
            frame.Add(f);
        }
    }

    private void HideFrame()
    {
        // Clearing the list makes repeat calls, first from Stop and then from OnExited, do
        // nothing.
        foreach (Form f in frame) f.Dispose();
        frame.Clear();
    }
}
