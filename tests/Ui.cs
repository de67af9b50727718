using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Windows Forms under Mono wants one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Drives real forms: finds their controls and raises the events that mouse and keys would.
internal static class Ui
{
    public static T Find<T>(Control root, Func<T, bool> match) where T : Control
    {
        foreach (Control c in root.Controls)
        {
            T hit = c as T;
            if (hit != null && match(hit)) return hit;
            hit = Find(c, match);
            if (hit != null) return hit;
        }
        return null;
    }

    public static void Click(Control root, string text)
    {
        Find<Button>(root, b => b.Text == text).PerformClick();
    }

    // Calls a protected handler such as OnMouseDown or ProcessDialogKey.
    public static object Raise(Control c, string method, object arg)
    {
        MethodInfo m = typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance,
                                                 null, new[] { arg.GetType() }, null);
        return m.Invoke(c, new[] { arg });
    }

    public static void Mouse(Control c, string method, int x, int y)
    {
        Raise(c, method, new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
    }

    // Runs the message loop until done() or the timeout.
    public static bool Pump(Func<bool> done, int ms)
    {
        Stopwatch sw = Stopwatch.StartNew();
        while (!done() && sw.ElapsedMilliseconds < ms)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return done();
    }
}
