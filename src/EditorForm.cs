/*
 * Shows a bitmap in a scrolling view and lets the user draw pen strokes and boxes on it, giving
 * back a marked copy. Left-button handlers on the canvas build Mark entries in marks, with current
 * pointing at the one being dragged, and Undo drops the newest. Paint and Upload both call
 * DrawMarks, so the saved bitmap gets exactly what the canvas shows. Upload sets Result and closes
 * with OK, while Cancel closes with Result still null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

// Marks up a screenshot before it is uploaded: freehand pen and boxes in the accent colour.
internal class EditorForm : Form {
    /// <summary>
    /// One stroke. A pen mark keeps every point the mouse passed through. A box keeps exactly two
    /// points: the press point at index 0 and the latest corner at index 1.
    /// </summary>
    private class Mark {
        public bool Box;
        public List<Point> Points = new List<Point>();
    }

    private readonly Bitmap shot;
    private readonly Color accent;
    private readonly Panel canvas;
    private readonly RadioButton boxTool;
    private readonly List<Mark> marks = new List<Mark>();
    /// <summary>
    /// Set on a left press and cleared on release, so MouseMove ignores motion when no drag is
    /// under way.
    /// </summary>
    private Mark current;

    public Bitmap Result;   // the crop with the marks, set by Upload

    public EditorForm(Bitmap shot, Color accent) {
        this.shot = shot;
        this.accent = accent;
        UI.SetupDialog(this, "Edit screenshot");
        ShowInTaskbar = true;
        TopMost = true;

        // Full size, scrolling when the crop is larger than the screen's working area.
        Rectangle work = Screen.PrimaryScreen.WorkingArea;
        Panel view = new Panel();
        view.AutoScroll = true;
        view.Size = new Size(Math.Min(shot.Width + UI.S(20), work.Width - UI.S(80)),
                             Math.Min(shot.Height + UI.S(20), work.Height - UI.S(160)));
        view.Margin = new Padding(0, 0, 0, UI.S(6));
        canvas = new Panel();
        // The canvas is exactly the bitmap's size, so mouse positions are bitmap pixels and the
        // marks land on the same pixels in Paint and in Upload.
        canvas.Size = shot.Size;
        canvas.Cursor = Cursors.Cross;
        view.Controls.Add(canvas);

        TableLayoutPanel p = UI.Column();
        p.Controls.Add(view);

        RadioButton penTool = new RadioButton();
        penTool.Text = "Pen";
        penTool.AutoSize = true;
        penTool.Checked = true;
        boxTool = new RadioButton();
        boxTool.Text = "Box";
        boxTool.AutoSize = true;
        Button undoBtn = UI.Button("Undo");
        FlowLayoutPanel tools = new FlowLayoutPanel();
        tools.AutoSize = true;
        tools.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tools.WrapContents = false;
        tools.Controls.Add(penTool);
        tools.Controls.Add(boxTool);
        tools.Controls.Add(undoBtn);
        p.Controls.Add(tools);

        Button uploadBtn = UI.Button("Upload");
        Button cancelBtn = UI.Button("Cancel");
        cancelBtn.DialogResult = DialogResult.Cancel;
        p.Controls.Add(UI.ButtonRow(view.Width, cancelBtn, uploadBtn));
        CancelButton = cancelBtn;

        Controls.Add(p);

        canvas.MouseDown += delegate(object s, MouseEventArgs e) {
            if (e.Button != MouseButtons.Left) return;
            current = new Mark { Box = boxTool.Checked };
            current.Points.Add(e.Location);
            marks.Add(current);
        };
        canvas.MouseMove += delegate(object s, MouseEventArgs e) {
            if (current == null) return;
            // A box's first move appends its second point, because Count is still 1, and later
            // moves overwrite it. For example, a press at (10,10) followed by moves to (30,20) and
            // (40,25) leaves Points (10,10),(40,25).
            if (current.Box && current.Points.Count > 1) current.Points[1] = e.Location;
            else current.Points.Add(e.Location);
            canvas.Invalidate();
        };
        canvas.MouseUp += delegate { current = null; };
        canvas.Paint += delegate(object s, PaintEventArgs e) {
            e.Graphics.DrawImageUnscaled(shot, 0, 0);
            DrawMarks(e.Graphics);
        };
        undoBtn.Click += delegate {
            // Removes the most recently pressed mark, whichever tool made it.
            if (marks.Count > 0) marks.RemoveAt(marks.Count - 1);
            canvas.Invalidate();
        };
        uploadBtn.Click += delegate { Upload(); };
    }

    private void DrawMarks(Graphics g) {
        using (Pen pen = new Pen(accent, 3)) {
            foreach (Mark m in marks) {
                // A press with no movement leaves one point, and such a mark draws nothing.
                if (m.Points.Count < 2) continue;
                if (m.Box) {
                    Point a = m.Points[0], b = m.Points[1];
                    // Min and Abs allow a drag in any direction: corners (50,40) and (20,10) give
                    // x 20, y 10, width 30, height 30.
                    g.DrawRectangle(pen, Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));
                } else {
                    g.DrawLines(pen, m.Points.ToArray());
                }
            }
        }
    }

    private void Upload() {
        // The crop handed in stays unchanged; the caller disposes it.
        Result = new Bitmap(shot.Width, shot.Height, shot.PixelFormat);
        // Draws the untouched crop and then the marks, so Result matches what the canvas showed.
        using (Graphics g = Graphics.FromImage(Result)) {
            g.DrawImageUnscaled(shot, 0, 0);
            DrawMarks(g);
        }
        DialogResult = DialogResult.OK;
        Close();
    }
}
