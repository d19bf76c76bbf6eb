using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using OpenCvSharp;
using OpenCvSharp.DnnSuperres;

public sealed partial class UpscalerForm
{
    /// <summary>
    /// Extensions are compared after ToLowerInvariant, so entries must be lower case with the
    /// leading dot. The open-file filter is built from this list too.
    /// </summary>
    private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff" };

    private void AddPaths(string[] paths)
    {
        // A run enumerates imageEntries with foreach, and changing the list during that loop would
        // throw. The list is therefore frozen while processing.
        if (isProcessing)
        {
            return;
        }

        foreach (string path in paths)
        {
            if (ImageExtensions.Contains(Path.GetExtension(path).ToLowerInvariant()) && !imageEntries.Exists(e => e.GetFilePath() == path))
            {
                ImageEntry entry = new ImageEntry(path);
                imageEntries.Add(entry);
                fileListView.Items.Add(new ListViewItem(entry.GetRow()) { Tag = entry });
            }
        }
        fileCountLabel.Text = $"{imageEntries.Count} files";
    }

    private void RemoveSelectedFiles()
    {
        if (isProcessing)
        {
            return;
        }

        // The selection is copied first because removing items changes SelectedItems while it is
        // being enumerated.
        foreach (ListViewItem item in fileListView.SelectedItems.Cast<ListViewItem>().ToArray())
        {
            imageEntries.Remove((ImageEntry)item.Tag);
            fileListView.Items.Remove(item);
        }
        fileCountLabel.Text = $"{imageEntries.Count} files";
    }

    private void UpdateListItem(ImageEntry entry)
    {
        // SubItems[2] is the Status column. First throws if the entry has no row, but rows cannot
        // be removed during a run.
        fileListView.Items.Cast<ListViewItem>().First(item => item.Tag == entry).SubItems[2].Text = entry.GetRow()[2];
    }

    private void ShowPreview(string path)
    {
        SetPreviewImage(originalPictureBox, path);
        // The output path stays empty until a run writes the file, and File.Exists is false for an
        // empty path, so the upscaled preview is cleared.
        SetPreviewImage(upscaledPictureBox, imageEntries.Find(e => e.GetFilePath() == path)?.GetOutputPath());
    }

    private static void SetPreviewImage(PictureBox pictureBox, string path)
    {
        // The previous image is disposed so its GDI+ handle does not outlive the preview.
        pictureBox.Image?.Dispose();
        // The image is read from a copy of the bytes so the file stays unlocked and a later run
        // can overwrite it.
        pictureBox.Image = File.Exists(path) ? Image.FromStream(new MemoryStream(File.ReadAllBytes(path))) : null;
    }

    private void UpdateProgress(int processed, int total)
    {
        // Maximum is set before Value because a Value above Maximum throws.
        progressBar.Maximum = statusProgressBar.Maximum = total;
        progressBar.Value = statusProgressBar.Value = processed;
        progressLabel.Text = $"{processed} / {total}";
    }

    private void ResetProcessingState()
    {
        isProcessing = false;
        // Start is re-enabled only while trial days remain.
        startButton.Enabled = Startup.GetRemainingDays() > 0;
        cancelButton.Enabled = false;
        progressBar.Visible = progressLabel.Visible = statusProgressBar.Visible = false;
        cancellationTokenSource.Dispose();
        cancellationTokenSource = null;
        // This is the integer average over successful files, for example 900 ms over 3 files gives
        // 300 ms each. Zero successes gives 0.
        statusLabel.Text = $"Finished: {processedCount} files, {(processedCount > 0 ? totalElapsedMs / processedCount : 0)} ms each";
    }

    /// <summary>
    /// "EDSR (best)" gives "EDSR".
    /// </summary>
    private static string GetModelDisplayName(string modelName) => modelName.Split(' ')[0];

    /// <summary>
    /// "ESPCN (fast)" with "3" resolves to models/ESPCN_x3.pb under the application folder.
    /// </summary>
    private static string GetModelPath(string modelName, string scaleText) =>
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "models", $"{GetModelDisplayName(modelName)}_x{scaleText}.pb");

    private static bool EnsureModelFile(string path)
    {
        // The models folder is created so it exists even when the file is absent.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        return File.Exists(path);
    }

    private sealed partial class ImageEntry
    {
        public ImageEntry(string path)
        {
            filePath = path;
            fileName = Path.GetFileName(path);
            // Image.FromFile keeps the file locked until it is disposed. An unreadable file throws
            // out of this constructor.
            using (Image image = Image.FromFile(path))
            {
                imageSize = image.Size;
            }
        }

        public string GetFilePath() => filePath;

        public string GetOutputPath() => outputPath;

        public void SetOutputPath(string path) => outputPath = path;

        public void SetStatus(string value) => status = value;

        public void SetElapsedMs(long value) => elapsedMs = value;

        public string[] GetRow() => new[]
        {
            fileName,
            $"{imageSize.Width} x {imageSize.Height}",
            status == StringLookup.Get(727497848) ? $"{status} ({elapsedMs} ms)" : status
        };
    }

    private sealed partial class ModelRequest
    {
        public bool LoadModel()
        {
            // The path encodes both name and scale, so it alone decides whether a reload is
            // needed.
            if (owner.superRes == null || owner.currentModelPath != modelPath)
            {
                owner.loadedModelName = GetModelDisplayName(modelName);
                owner.superRes = new DnnSuperResImpl();
                owner.superRes.ReadModel(modelPath);
                // SetModel takes the lower-case algorithm name and a scale that must match the
                // file read above.
                owner.superRes.SetModel(owner.loadedModelName.ToLowerInvariant(), scale);
                // If ReadModel throws, the recorded path stays old and the caller clears superRes,
                // so the next call reloads.
                owner.currentModelPath = modelPath;
                owner.currentScale = scale;
            }
            return owner.superRes != null;
        }
    }

    private sealed partial class UpscaleJob
    {
        public bool Run()
        {
            string path = entry.GetFilePath();
            // ImRead returns an empty Mat for a missing or unreadable file instead of throwing.
            using (Mat image = Cv2.ImRead(path))
            using (Mat result = new Mat())
            {
                if (image.Empty())
                {
                    return false;
                }

                if (owner.superRes != null)
                {
                    owner.superRes.Upsample(image, result);
                }
                else
                {
                    // An empty size tells Resize to use the factors: 4x3 at scale 3 becomes 12x9.
                    Cv2.Resize(image, result, new OpenCvSharp.Size(), scale, scale, InterpolationFlags.Cubic);
                }

                // "a.png" at scale 2 becomes "a_x2.png" in the output folder. A file already there
                // is overwritten.
                string output = Path.Combine(outputFolder, $"{Path.GetFileNameWithoutExtension(path)}_x{scale}{Path.GetExtension(path)}");
                entry.SetOutputPath(output);
                return Cv2.ImWrite(output, result);
            }
        }
    }
}
