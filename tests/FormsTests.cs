/*
 * xUnit tests that drive OverlayForm, EditorForm and Recorder as a user would. Each dialog's steps
 * sit in its Shown handler, so they run once ShowDialog has the form up, and the assertions run
 * after the dialog closes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

public class FormsTests
{
    [Fact]
    public void OverlayDragThenChoiceGivesSelectionAndFlagsAndEscapeIsNotOk()
    {
        using (Bitmap full = new Bitmap(400, 300))
        {
            foreach (bool escape in new[] { false, true })
            {
                using (OverlayForm ov = new OverlayForm(full, new Rectangle(0, 0, 400, 300), Color.Red))
                {
                    ov.Shown += delegate
                    {
                        // A press at (150,100), a move to (90,60) and a release at (50,40) give a
                        // Selection of (50,40,100,60). Escape leaves that Selection in place but
                        // keeps Ok false.
                        Ui.Mouse(ov, "OnMouseDown", 150, 100);
                        Ui.Mouse(ov, "OnMouseMove", 90, 60);
                        Ui.Mouse(ov, "OnMouseUp", 50, 40);
                        if (escape) Ui.Raise(ov, "ProcessDialogKey", Keys.Escape);
                        else Ui.Click(ov, "Record");
                    };
                    ov.ShowDialog();
                    Assert.Equal(!escape, ov.Ok);
                    Assert.Equal(new Rectangle(50, 40, 100, 60), ov.Selection);
                    // Record sets only RecordRequested, so EditRequested stays false in both runs.
                    Assert.Equal(!escape, ov.RecordRequested);
                    Assert.False(ov.EditRequested);
                }
            }
        }
    }

    [Fact]
    public void EditorUploadsTheMarkedCropAndCancelGivesNothing()
    {
        using (Bitmap crop = new Bitmap(200, 100))
        {
            using (Graphics g = Graphics.FromImage(crop)) g.Clear(Color.White);
            using (EditorForm ed = new EditorForm(crop, Color.Red))
            {
                ed.Shown += delegate
                {
                    // The canvas is the one panel sized to the crop.
                    Panel canvas = Ui.Find<Panel>(ed, p => p.Size == crop.Size);
                    Ui.Mouse(canvas, "OnMouseDown", 20, 50);
                    Ui.Mouse(canvas, "OnMouseMove", 180, 50);
                    Ui.Mouse(canvas, "OnMouseUp", 180, 50);
                    Ui.Click(ed, "Upload");
                };
                Assert.Equal(DialogResult.OK, ed.ShowDialog());
                Assert.Equal(crop.Size, ed.Result.Size);
                // The 3-pixel stroke along y 50 from x 20 to 180 covers (100,50) in Result, while
                // the crop passed in stays white.
                Assert.Equal(Color.Red.ToArgb(), ed.Result.GetPixel(100, 50).ToArgb());
                Assert.Equal(Color.White.ToArgb(), crop.GetPixel(100, 50).ToArgb());
            }
            using (EditorForm ed = new EditorForm(crop, Color.Red))
            {
                ed.Shown += delegate { Ui.Click(ed, "Cancel"); };
                Assert.Equal(DialogResult.Cancel, ed.ShowDialog());
                // Cancel never runs Upload, so Result stays null.
                Assert.Null(ed.Result);
            }
        }
    }

    [Fact]
    public void RecorderReportsTheMp4OrFfmpegsError()
    {
        using (HostForm host = new HostForm())
        {
            // An area off the screen: ffmpeg ends by itself with an error.
            string lost = null, why = null;
            // Needs ffmpeg on the path. The grab off the screen fails, so Finished brings a null
            // file and an error.
            Recorder off = new Recorder(new Rectangle(5000, 5000, 64, 48), Color.Red, host);
            off.Finished += delegate(string f, string e) { lost = f; why = e; };
            off.Start();
            Assert.True(Ui.Pump(() => why != null, 15000));
            Assert.Null(lost);

            // error starts as a marker because null is the value that means success.
            string file = null, error = "not finished";
            // The Recorder rounds 81 x 61 down to 80 x 60.
            Recorder rec = new Recorder(new Rectangle(20, 20, 81, 61), Color.Red, host);
            rec.Finished += delegate(string f, string e) { file = f; error = e; };
            rec.Start();
            Ui.Pump(() => false, 1200);
            rec.Stop();
            Assert.True(Ui.Pump(() => error != "not finished", 15000));
            Assert.Null(error);
            Assert.True(new FileInfo(file).Length > 0);
            // The Recorder leaves the finished file to the caller.
            File.Delete(file);
        }
    }
}
