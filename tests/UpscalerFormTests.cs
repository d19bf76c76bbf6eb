/*
 * Drives the upscaler form through reflection, reaching its private fields, AddPaths and the
 * buttons' OnClick without user input. Checks cover trial expiry, the file list, upscaled output
 * and cancellation. Each test gets a fresh temporary folder of small random 4x3 images, deleted in
 * Dispose. A timer answers modal dialogs, and runs are awaited by pumping the message loop until
 * the status label starts with Finished.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using OpenCvSharp;
using Xunit;

public sealed class UpscalerFormTests : IDisposable
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
    /// <summary>
    /// A GUID-named folder per test instance keeps one test's images and outputs apart from
    /// another's.
    /// </summary>
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
    private readonly UpscalerForm form;

    public UpscalerFormTests()
    {
        // Installed before the form is built, so awaited work resumes on this thread when Wait
        // pumps messages with Application.DoEvents.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        form = new UpscalerForm();
    }

    public void Dispose()
    {
        form.Dispose();
        Directory.Delete(folder, true);
    }

    private T Field<T>(string name) => (T)typeof(UpscalerForm).GetField(name, Private).GetValue(form);

    /// <summary>
    /// Invokes the protected OnClick directly, raising Click without a mouse event.
    /// </summary>
    private void Click(string button) => typeof(Button).GetMethod("OnClick", Private).Invoke(Field<Button>(button), new object[] { EventArgs.Empty });

    private void AddPaths(params string[] paths) => typeof(UpscalerForm).GetMethod("AddPaths", Private).Invoke(form, new object[] { paths });

    private ListView FileList => Field<ListView>("fileListView");

    /// <summary>
    /// Keeps the text before the first '(' and trims it, so a cell reading "Done (1 s)" compares as
    /// "Done".
    /// </summary>
    private string[] Column(int index) => FileList.Items.Cast<ListViewItem>().Select(item => item.SubItems[index].Text.Split('(')[0].Trim()).ToArray();

    /// <summary>
    /// Mat(3, 4) has 3 rows and 4 columns, making a 4-wide, 3-high random image. The Where filter
    /// keeps only paths that Cv2.ImWrite reports as written.
    /// </summary>
    private string[] WriteImages(params string[] names) => names.Select(name => Path.Combine(folder, name)).Where(path =>
    {
        Mat image = new Mat(3, 4, MatType.CV_8UC3);
        Cv2.Randu(image, Scalar.All(0), Scalar.All(255));
        return Cv2.ImWrite(path, image);
    }).ToArray();

    private static void Wait(Func<bool> done)
    {
        for (int waited = 0; !done(); waited++)
        {
            // Fails after 3000 polls, at least 30 seconds of 10 ms sleeps, so a run that never
            // finishes cannot hang the suite.
            Assert.True(waited < 3000);
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    private void Run()
    {
        Click("startButton");
        Wait(() => Field<ToolStripStatusLabel>("statusLabel").Text.StartsWith("Finished"));
    }

    private static void Answer(DialogResult result)
    {
        // Ticks inside whatever modal loop is running. Each open modal form is given the result,
        // which closes it, and the timer is disposed on that tick, so it answers only one round.
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50, Enabled = true };
        timer.Tick += (sender, e) =>
        {
            foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(open => open.Modal).ToArray())
            {
                timer.Dispose();
                dialog.DialogResult = result;
            }
        };
    }

    private void ShowForm()
    {
        Answer(DialogResult.OK);
        form.Show();
        // Answer is armed first so any modal box raised during Load gets OK. The title's " - "
        // separator marks that the trial status has been shown.
        Wait(() => form.Text.Contains(" - "));
    }

    [Fact]
    public void TrialLastsThirtyDaysThenStartStaysDisabled()
    {
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ImageUpscaler", "trial.txt");
        // The real trial file in the user's profile is saved here and restored in finally.
        string saved = File.Exists(path) ? File.ReadAllText(path) : null;
        try
        {
            File.Delete(path);
            Assert.Equal(30, Startup.GetRemainingDays());
            // Backdates the start by 31 days, so the count becomes 30 - 31 = -1, clamped to 0.
            File.WriteAllText(path, DateTime.UtcNow.AddDays(-31).Ticks.ToString());
            Assert.Equal(0, Startup.GetRemainingDays());
            ShowForm();
            Assert.EndsWith(" - Trial expired", form.Text);
            AddPaths(WriteImages("a.png"));
            Run();
            Assert.False(Field<Button>("startButton").Enabled);
        }
        finally
        {
            File.Delete(path);
            if (saved != null)
            {
                File.WriteAllText(path, saved);
            }
        }
    }

    [Fact]
    public void AddsEachImageOnceAndRemovesTheSelection()
    {
        ShowForm();
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "");
        AddPaths(WriteImages("a.png", "b.png"));
        // Re-adding the folder offers a.png, b.png and notes.txt again. The two expected rows show
        // that duplicates and the non-image file are both skipped.
        AddPaths(Directory.GetFiles(folder));
        // Column 1 holds width x height, which is 4 x 3 for every image WriteImages makes.
        Assert.Equal(new[] { "4 x 3", "4 x 3" }, Column(1));
        FileList.Items[0].Selected = true;
        Click("removeFilesButton");
        Assert.Equal(new[] { "b.png" }, Column(0));
        Assert.Equal("1 files", Field<Label>("fileCountLabel").Text);
    }

    [Fact]
    public void UpscalesWithTheModelMarksUnreadableImagesFailedAndPreviews()
    {
        ShowForm();
        string[] images = WriteImages("a.png", "b.png", "gone.png");
        AddPaths(images);
        // Deleted after being listed, so gone.png is unreadable when the run reaches it.
        File.Delete(images[2]);
        FileList.Items[0].Selected = true;
        // The first run targets an existing file as the output folder, and its dialog is answered
        // OK. Only the second run, into "out", is checked.
        Field<TextBox>("outputFolderTextBox").Text = images[0];
        Answer(DialogResult.OK);
        Run();
        Field<TextBox>("outputFolderTextBox").Text = Path.Combine(folder, "out");
        Run();
        Assert.Equal(new[] { "Done", "Done", "Failed" }, Column(2));
        // The source is enlarged to 8x6 by nearest neighbour. An INF norm of 0 demands that every
        // pixel of b_x2.png matches exactly.
        Mat expected = Cv2.ImRead(images[1]).Resize(new OpenCvSharp.Size(8, 6), 0, 0, InterpolationFlags.Nearest);
        Assert.Equal(0, Cv2.Norm(Cv2.ImRead(Path.Combine(folder, "out", "b_x2.png")), expected, NormTypes.INF));
        // The preview follows the selected a.png: original width 4, upscaled width 8.
        Assert.Equal(8, Field<PictureBox>("upscaledPictureBox").Image.Width);
        Assert.Equal(4, Field<PictureBox>("originalPictureBox").Image.Width);
    }

    [Fact]
    public void WithoutAModelYesUpscalesByBicubic()
    {
        // The form is never shown, so Load and its trial check do not run.
        AddPaths(WriteImages("a.png"));
        // Index 2 selects FSRCNN and index 1 selects 3x. Answering Yes accepts bicubic, giving 4x3
        // times 3 = 12x9, saved beside the source because no output folder is set.
        Field<ComboBox>("modelComboBox").SelectedIndex = 2;
        Field<ComboBox>("scaleComboBox").SelectedIndex = 1;
        Answer(DialogResult.Yes);
        Run();
        Assert.Equal(new OpenCvSharp.Size(12, 9), Cv2.ImRead(Path.Combine(folder, "a_x3.png")).Size());
    }

    [Fact]
    public void CancelStopsTheRunAndAddingWaitsForItsEnd()
    {
        AddPaths(WriteImages("a.png", "b.png", "c.png", "d.png"));
        string[] late = WriteImages("late.png");
        // Fires on each progress-label change mid-run, adding an image and pressing Cancel.
        Field<Label>("progressLabel").TextChanged += (sender, e) =>
        {
            AddPaths(late);
            Click("cancelButton");
        };
        Run();
        // Only four rows appear, so late.png was not listed by the time Finished showed. Only the
        // first image completed before the cancel.
        Assert.Equal(new[] { "Done", "Pending", "Pending", "Pending" }, Column(2));
    }
}
