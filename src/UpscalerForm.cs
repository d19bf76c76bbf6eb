/*
 * Batch-upscales a list of image entries with an OpenCV super-resolution model from a Windows
 * Forms window. The model is loaded on the thread pool through a ModelRequest that carries the
 * form, model name, path and scale. Each file is then handed to an UpscaleJob run with Task.Run,
 * while the UI thread awaits it and refreshes list rows, progress and preview between files. Each
 * run creates its own CancellationTokenSource, which is checked before each file, and zeroes the
 * shared counters of successful files and elapsed milliseconds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using OpenCvSharp;
using OpenCvSharp.Dnn;
using OpenCvSharp.DnnSuperres;

public sealed partial class UpscalerForm : Form
{
    /// <summary>
    /// Replaced at the start of each run; the loop polls its token between files, so cancelling
    /// stops the batch before the next file rather than mid-file.
    /// </summary>
    private CancellationTokenSource cancellationTokenSource;
    private bool isProcessing;
    private Net dnnNet;
    /// <summary>
    /// Counts only successful files in the current run; with three files where one fails, this ends
    /// at 2 and totalElapsedMs holds the sum of those two durations.
    /// </summary>
    private int processedCount;
    private long totalElapsedMs;
    /// <summary>
    /// LoadModelAsync's failure and exception paths set this to null; StartProcessingAsync treats
    /// null as no usable model and also picks its mode text from it.
    /// </summary>
    private DnnSuperResImpl superRes;
    private IContainer components;
    private MenuStrip menuStrip;
    private ToolStripMenuItem fileToolStripMenuItem;
    private ToolStripMenuItem openFilesToolStripMenuItem;
    private ToolStripMenuItem openFolderToolStripMenuItem;
    private ToolStripSeparator toolStripSeparator1;
    private ToolStripMenuItem exitToolStripMenuItem;
    private ToolStripMenuItem helpToolStripMenuItem;
    private ToolStripMenuItem aboutToolStripMenuItem;
    private StatusStrip statusStrip;
    private ToolStripStatusLabel statusLabel;
    private ToolStripProgressBar statusProgressBar;
    private SplitContainer splitContainer;
    private GroupBox fileListGroupBox;
    private ListView fileListView;
    private ColumnHeader fileNameColumn;
    private ColumnHeader sizeColumn;
    private ColumnHeader statusColumn;
    private Button addFilesButton;
    private Button removeFilesButton;
    private Label fileCountLabel;
    private GroupBox settingsGroupBox;
    private TableLayoutPanel settingsTableLayoutPanel;
    private Label scaleLabel;
    private ComboBox scaleComboBox;
    private Label modelLabel;
    private ComboBox modelComboBox;
    private CheckBox optionCheckBox1;
    private CheckBox optionCheckBox2;
    private TextBox outputFolderTextBox;
    private Button browseOutputButton;
    private Label outputFolderLabel;
    private GroupBox actionGroupBox;
    private Button startButton;
    private Button cancelButton;
    private Label progressLabel;
    private ProgressBar progressBar;
    private GroupBox previewGroupBox;
    private PictureBox originalPictureBox;
    private PictureBox upscaledPictureBox;
    private ImageList imageList;
    private FolderBrowserDialog folderBrowserDialog;
    private OpenFileDialog openFileDialog;
    private ToolTip toolTip;
    private ToolStripMenuItem toolStripMenuItem1;
    private ToolStripMenuItem toolStripMenuItem2;
    private List<ImageEntry> imageEntries = new List<ImageEntry>();
    private string currentModelPath = string.Empty;
    private Stopwatch stopwatch = new Stopwatch();
    private string loadedModelName = string.Empty;
    private int currentScale = 2;

    public UpscalerForm()
    {
        InitializeComponent();
        SetupControls();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Loads the model first, then branches on Startup.GetRemainingDays: -1 only appends a title
    /// suffix, a positive count shows an information box and adds the count to the title, and zero
    /// or less warns, tags the title and disables the start button.
    /// </summary>
    private async void ShowTrialStatus()
    {
        await LoadModelAsync();
        int remainingDays = Startup.GetRemainingDays();
        if (remainingDays == -1)
        {
            Text = Text + StringLookup.Get(727498452);
        }
        else if (remainingDays > 0)
        {
            MessageBox.Show($"{StringLookup.Get(727498495)}{remainingDays}{StringLookup.Get(727498470)}", StringLookup.Get(727498288), MessageBoxButtons.OK, MessageBoxIcon.Information);
            Text = Text + $"{StringLookup.Get(727498277)}{remainingDays}{StringLookup.Get(727498332)}";
        }
        else
        {
            MessageBox.Show(StringLookup.Get(727498309), StringLookup.Get(727498715), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Text = Text + StringLookup.Get(727498703);
            startButton.Enabled = false;
        }
    }

    /// <summary>
    /// The token only keeps the task from starting, so a job already running finishes and its bool
    /// result is returned.
    /// </summary>
    private async Task<bool> UpscaleFileAsync(ImageEntry entry, string outputFolder, int scale, CancellationToken cancellationToken)
    {
        UpscaleJob job = new UpscaleJob
        {
            entry = entry,
            owner = this,
            scale = scale,
            outputFolder = outputFolder
        };
        return await Task.Run(job.Run, cancellationToken);
    }

    private async void StartProcessingAsync()
    {
        // An empty list returns with a message before any model load or UI change.
        if (imageEntries.Count == 0)
        {
            MessageBox.Show(StringLookup.Get(727498139), StringLookup.Get(727498162), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The model is reloaded on every start; if that fails and superRes is null, the batch goes
        // on only when the user answers Yes.
        if (!await LoadModelAsync() && superRes == null
            && MessageBox.Show(StringLookup.Get(727498144), StringLookup.Get(727498008), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        // From here the UI is in processing mode; the finally block below calls
        // ResetProcessingState whether the batch completes, is cancelled or throws.
        isProcessing = true;
        cancellationTokenSource = new CancellationTokenSource();
        startButton.Enabled = false;
        cancelButton.Enabled = true;
        progressBar.Visible = true;
        progressLabel.Visible = true;
        statusProgressBar.Visible = true;

        // The selected scale text has a suffix removed before parsing, and a fallback string is
        // parsed when nothing is selected.
        int scale = int.Parse(scaleComboBox.SelectedItem?.ToString()?.Replace(StringLookup.Get(727498725), string.Empty) ?? StringLookup.Get(727498525));
        // An empty output box falls back to the first entry's directory, then to the current
        // directory if that directory is null.
        string outputFolder = !string.IsNullOrEmpty(outputFolderTextBox.Text)
            ? outputFolderTextBox.Text
            : Path.GetDirectoryName(imageEntries[0].GetFilePath()) ?? Environment.CurrentDirectory;
        string mode = superRes != null ? StringLookup.Get(727498025) : StringLookup.Get(727497994);
        // Only the text before the first space of the selected model item is shown.
        string modelName = modelComboBox.SelectedItem?.ToString()?.Split(new[] { ' ' }, StringSplitOptions.None)[0] ?? StringLookup.Get(727498071);
        statusLabel.Text = $"{StringLookup.Get(727498053)}{mode}{StringLookup.Get(727498277)}{modelName}{StringLookup.Get(727497370)}{scale}{StringLookup.Get(727498725)}";

        stopwatch.Restart();
        processedCount = 0;
        totalElapsedMs = 0L;

        try
        {
            // Folder creation sits inside the try, so an error there reaches the message box below
            // instead of leaving the async void method.
            if (!Directory.Exists(outputFolder))
            {
                Directory.CreateDirectory(outputFolder);
            }

            await ProcessAllFilesAsync(outputFolder, scale, cancellationTokenSource.Token);
        }
        catch (OperationCanceledException)
        {
            // Reached when Task.Run finds the token already cancelled before a job starts; a
            // cancel caught by the loop's own check just ends the loop without this text.
            statusLabel.Text = StringLookup.Get(727497353);
        }
        catch (Exception ex)
        {
            MessageBox.Show(StringLookup.Get(727497398) + ex.Message, StringLookup.Get(727497436), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            ResetProcessingState();
        }
    }

    /// <summary>
    /// Runs the entries one at a time: each is marked, upscaled off the UI thread, marked again by
    /// result, and its row and the overall progress are refreshed before the next one starts.
    /// </summary>
    private async Task ProcessAllFilesAsync(string outputFolder, int scale, CancellationToken cancellationToken)
    {
        int processed = 0;
        int total = imageEntries.Count;
        foreach (ImageEntry entry in imageEntries)
        {
            // Checked only between files; a file already in progress is allowed to finish.
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            entry.SetStatus(StringLookup.Get(727497812));
            UpdateListItem(entry);

            // Timed on the UI side, so the figure also includes the thread pool hand-off, not just
            // the job.
            Stopwatch watch = Stopwatch.StartNew();
            bool success = await UpscaleFileAsync(entry, outputFolder, scale, cancellationToken);
            watch.Stop();

            // Only successes add to totalElapsedMs and processedCount; a failure changes the
            // status alone.
            if (success)
            {
                entry.SetStatus(StringLookup.Get(727497848));
                entry.SetElapsedMs(watch.ElapsedMilliseconds);
                totalElapsedMs += watch.ElapsedMilliseconds;
                processedCount++;
            }
            else
            {
                entry.SetStatus(StringLookup.Get(727497832));
            }

            UpdateListItem(entry);
            // Counts every file, failed or not; with 4 files and 1 failure and no cancel, progress
            // shows 4 of 4 while processedCount is 3.
            processed++;
            UpdateProgress(processed, total);

            // The preview is refreshed only when the finished entry is the first selected row,
            // matched by reference through the item's Tag.
            if (fileListView.SelectedItems.Count > 0 && fileListView.SelectedItems[0].Tag as ImageEntry == entry)
            {
                ShowPreview(entry.GetFilePath());
            }
        }
    }

    /// <summary>
    /// Fills a ModelRequest from the current selections, checks the file with EnsureModelFile, then
    /// runs request.LoadModel on the thread pool; it returns true only when that load reports
    /// success, and updates the status text at each step.
    /// </summary>
    private async Task<bool> LoadModelAsync()
    {
        ModelRequest request = new ModelRequest();
        request.owner = this;
        try
        {
            request.modelName = modelComboBox.SelectedItem?.ToString() ?? StringLookup.Get(727498736);
            // Same suffix stripping and fallback as StartProcessingAsync; the stripped text is
            // also used to build the model path.
            string scaleText = scaleComboBox.SelectedItem?.ToString()?.Replace(StringLookup.Get(727498725), string.Empty) ?? StringLookup.Get(727498525);
            // A non-numeric scale throws here and is caught below, which gives false.
            request.scale = int.Parse(scaleText);
            request.modelPath = GetModelPath(request.modelName, scaleText);
            statusLabel.Text = StringLookup.Get(727498517) + Path.GetFileName(request.modelPath) + StringLookup.Get(727498544);

            // A missing model file returns false but, unlike the later failure paths, leaves
            // superRes as it was, so an earlier model stays in use without the prompt.
            if (!EnsureModelFile(request.modelPath))
            {
                statusLabel.Text = StringLookup.Get(727498542);
                return false;
            }

            statusLabel.Text = $"{StringLookup.Get(727498561)}{GetModelDisplayName(request.modelName)}{StringLookup.Get(727498600)}{request.scale}{StringLookup.Get(727498599)}";

            if (await Task.Run(request.LoadModel))
            {
                statusLabel.Text = $"{StringLookup.Get(727497884)}{GetModelDisplayName(request.modelName)}{StringLookup.Get(727498600)}{request.scale}{StringLookup.Get(727497903)}";
                return true;
            }

            statusLabel.Text = StringLookup.Get(727497895);
            // Clearing superRes here makes StartProcessingAsync ask the user before continuing.
            superRes = null;
            return false;
        }
        catch (Exception ex)
        {
            statusLabel.Text = StringLookup.Get(727497780) + ex.Message;
            superRes = null;
            return false;
        }
    }

    private sealed class ProcessingContext
    {
        public UpscalerForm owner;
        public ImageEntry entry;
    }

    private sealed class ProgressCounter
    {
        public UpscalerForm owner;
        public int processed;
        public int total;
    }

    private sealed partial class ImageEntry
    {
        private System.Drawing.Size imageSize;
        private string fileName;
        private long elapsedMs;
        private string filePath = string.Empty;
        private string outputPath = string.Empty;
        /// <summary>
        /// New entries start with this lookup text as their status; ProcessAllFilesAsync replaces
        /// it before and after each upscale.
        /// </summary>
        private string status = StringLookup.Get(727497416);
    }

    private sealed partial class ModelRequest
    {
        /// <summary>
        /// Filled on the UI thread in LoadModelAsync before LoadModel runs on the thread pool.
        /// </summary>
        public UpscalerForm owner;
        public string modelName;
        public string modelPath;
        public int scale;
    }

    private sealed class FolderHolder
    {
        public string folder;
    }

    private sealed class FileNameHolder
    {
        public string fileName;
    }

    private sealed class FilePathList
    {
        public string[] paths;
    }

    private sealed partial class UpscaleJob
    {
        /// <summary>
        /// UpscaleFileAsync sets all four fields before Task.Run starts Run, and the code here
        /// never changes them afterwards.
        /// </summary>
        public ImageEntry entry;
        public UpscalerForm owner;
        public int scale;
        public string outputFolder;
    }
}
