/*
 * Covers the virtual screen with a darkened copy of a frozen screenshot and lets the user drag out
 * a rectangle, which is shown undimmed with an accent border. The mouse overrides keep start,
 * dragging and Selection up to date. On release they place the Upload, Edit and Record buttons
 * next to the selection. Choose stores which button was pressed in Ok and the two flags, then
 * closes; the caller reads these together with Selection afterwards.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

// Region picker over the frozen screen: drag a rectangle, then Upload, Edit or Record it.
internal class OverlayForm : Form {
    private readonly Bitmap full;
    /// <summary>
    /// The frozen screen under semi-transparent black, painted everywhere outside the selection.
    /// The form disposes it, while full stays the caller's.
    /// </summary>
    private readonly Bitmap dimmed;
    private readonly Color accent;
    private readonly FlowLayoutPanel buttons;
    private Point start;
    private bool dragging;

    public bool Ok;
    public bool EditRequested;
    public bool RecordRequested;
    public Rectangle Selection = Rectangle.Empty;   // bitmap coordinates, 0,0 is the top-left of vs

    public OverlayForm(Bitmap full, Rectangle vs, Color accent) {
        this.full = full;
        this.accent = accent;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Bounds = vs;
        TopMost = true;
        ShowInTaskbar = false;
        DoubleBuffered = true;
        Cursor = Cursors.Cross;

        dimmed = new Bitmap(full);
        using (Graphics g = Graphics.FromImage(dimmed))
        using (Brush shade = new SolidBrush(Color.FromArgb(120, 0, 0, 0))) {
            g.FillRectangle(shade, 0, 0, dimmed.Width, dimmed.Height);
        }

        Button uploadBtn = UI.Button("Upload");
        Button editBtn = UI.Button("Edit");
        Button recordBtn = UI.Button("Record");
        uploadBtn.Click += delegate { Choose(false, false); };
        editBtn.Click += delegate { Choose(true, false); };
        recordBtn.Click += delegate { Choose(false, true); };
        buttons = new FlowLayoutPanel();
        buttons.AutoSize = true;
        buttons.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        buttons.WrapContents = false;
        buttons.BackColor = SystemColors.Control;
        buttons.Cursor = Cursors.Default;
        buttons.Font = UI.Font;
        buttons.Visible = false;
        buttons.Controls.Add(uploadBtn);
        buttons.Controls.Add(editBtn);
        buttons.Controls.Add(recordBtn);
        Controls.Add(buttons);

        // Bringing the window forward lets Escape and Return reach ProcessDialogKey straight away.
        Shown += delegate { Activate(); };
    }

    private void Choose(bool edit, bool record) {
        // Ok is set only here, so Escape, a right click or any other close leaves it false.
        Ok = true;
        EditRequested = edit;
        RecordRequested = record;
        Close();
    }

    protected override bool ProcessDialogKey(Keys keyData) {
        if (keyData == Keys.Escape) { Close(); return true; }
        // Return counts as Upload only after a finished selection has shown the buttons.
        if (keyData == Keys.Return && buttons.Visible) { Choose(false, false); return true; }
        return base.ProcessDialogKey(keyData);
    }

    protected override void OnMouseDown(MouseEventArgs e) {
        if (e.Button == MouseButtons.Right) { Close(); return; }
        if (e.Button != MouseButtons.Left) return;
        start = e.Location;
        dragging = true;
        // A new press discards the old selection and hides the buttons until the next release.
        Selection = Rectangle.Empty;
        buttons.Visible = false;
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e) {
        if (!dragging) return;
        Rectangle r = Rectangle.FromLTRB(Math.Min(start.X, e.X), Math.Min(start.Y, e.Y),
                                         Math.Max(start.X, e.X), Math.Max(start.Y, e.Y));
        // Clipped to the bitmap, so a drag past the edge stops at the edge. For example, a press
        // at (150,100) and a release at (50,40) give (50,40,100,60).
        Selection = Rectangle.Intersect(r, new Rectangle(0, 0, full.Width, full.Height));
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e) {
        if (!dragging || e.Button != MouseButtons.Left) return;
        // Applies the release point as well, in case no move event arrived for it.
        OnMouseMove(e);
        dragging = false;
        // A plain click gives an empty selection and shows no buttons.
        if (Selection.Width == 0 || Selection.Height == 0) return;
        // The buttons sit below the selection, or above it when there is no room below.
        Size size = buttons.PreferredSize;
        // Aligns the buttons' right edge with the selection's, kept inside the window: with the
        // selection's Right at 150 and buttons 240 wide, x is 0.
        int x = Math.Max(0, Math.Min(Selection.Right - size.Width, ClientSize.Width - size.Width));
        int y = Selection.Bottom + UI.S(6);
        if (y + size.Height > ClientSize.Height) y = Math.Max(0, Selection.Top - size.Height - UI.S(6));
        buttons.Location = new Point(x, y);
        buttons.Visible = true;
        buttons.Controls[0].Focus();
    }

    /// <summary>
    /// Skipping the base erase avoids a flash of background before the image is drawn.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e) {
        // OnPaint covers the whole window.
    }

    protected override void OnPaint(PaintEventArgs e) {
        e.Graphics.DrawImageUnscaled(dimmed, 0, 0);
        if (Selection.Width > 0 && Selection.Height > 0) {
            // Using the same rectangle as source and destination copies the undimmed pixels back
            // into the selection.
            e.Graphics.DrawImage(full, Selection, Selection, GraphicsUnit.Pixel);
            using (Pen pen = new Pen(accent, 2)) {
                e.Graphics.DrawRectangle(pen, Selection);
            }
        }
    }

    protected override void Dispose(bool disposing) {
        if (disposing) dimmed.Dispose();
        base.Dispose(disposing);
    }
}
