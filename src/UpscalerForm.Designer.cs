using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

public sealed partial class UpscalerForm
{
    private void InitializeComponent()
    {
        openFileDialog = new OpenFileDialog { Multiselect = true, Filter = "Image files|*" + string.Join(";*", ImageExtensions) };
        folderBrowserDialog = new FolderBrowserDialog();
        menuStrip = new MenuStrip();
        menuStrip.Items.AddRange(new ToolStripItem[]
        {
            fileToolStripMenuItem = new ToolStripMenuItem("File", null,
                openFilesToolStripMenuItem = new ToolStripMenuItem("Open Files..."),
                openFolderToolStripMenuItem = new ToolStripMenuItem("Open Folder..."),
                toolStripSeparator1 = new ToolStripSeparator(),
                exitToolStripMenuItem = new ToolStripMenuItem("Exit")),
            helpToolStripMenuItem = new ToolStripMenuItem("Help", null, aboutToolStripMenuItem = new ToolStripMenuItem("About"))
        });
        statusStrip = new StatusStrip();
        statusStrip.Items.AddRange(new ToolStripItem[] { statusLabel = new ToolStripStatusLabel(), statusProgressBar = new ToolStripProgressBar() });

        fileListView = new ListView { View = View.Details, FullRowSelect = true, Dock = DockStyle.Fill };
        fileNameColumn = fileListView.Columns.Add("Name", 180);
        sizeColumn = fileListView.Columns.Add("Size", 80);
        statusColumn = fileListView.Columns.Add("Status", 130);
        FlowLayoutPanel fileButtonsPanel = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
        fileButtonsPanel.Controls.AddRange(new Control[]
        {
            addFilesButton = new Button { Text = "Add Files..." },
            removeFilesButton = new Button { Text = "Remove" },
            fileCountLabel = new Label { Text = "0 files" }
        });
        fileListGroupBox = new GroupBox { Text = "Files", Dock = DockStyle.Fill };
        fileListGroupBox.Controls.AddRange(new Control[] { fileListView, fileButtonsPanel });

        settingsTableLayoutPanel = new TableLayoutPanel { ColumnCount = 2, Dock = DockStyle.Fill };
        settingsTableLayoutPanel.Controls.AddRange(new Control[]
        {
            scaleLabel = new Label { Text = "Scale:" },
            scaleComboBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 },
            modelLabel = new Label { Text = "Model:" },
            modelComboBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 },
            outputFolderLabel = new Label { Text = "Output folder:" },
            outputFolderTextBox = new TextBox { Width = 300 },
            browseOutputButton = new Button { Text = "Browse..." }
        });
        settingsGroupBox = new GroupBox { Text = "Settings", Dock = DockStyle.Bottom, Height = 140 };
        settingsGroupBox.Controls.Add(settingsTableLayoutPanel);

        FlowLayoutPanel actionPanel = new FlowLayoutPanel { Dock = DockStyle.Fill };
        actionPanel.Controls.AddRange(new Control[]
        {
            startButton = new Button { Text = "Start" },
            cancelButton = new Button { Text = "Cancel" },
            progressLabel = new Label(),
            progressBar = new ProgressBar()
        });
        actionGroupBox = new GroupBox { Text = "Actions", Dock = DockStyle.Bottom, Height = 55 };
        actionGroupBox.Controls.Add(actionPanel);

        previewGroupBox = new GroupBox { Text = "Preview", Dock = DockStyle.Fill };
        previewGroupBox.Controls.AddRange(new Control[]
        {
            upscaledPictureBox = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, Dock = DockStyle.Fill },
            originalPictureBox = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, Dock = DockStyle.Top, Height = 260 }
        });
        splitContainer = new SplitContainer { Dock = DockStyle.Fill };
        splitContainer.Panel1.Controls.AddRange(new Control[] { fileListGroupBox, settingsGroupBox, actionGroupBox });
        splitContainer.Panel2.Controls.Add(previewGroupBox);

        Text = "Image Upscaler";
        ClientSize = new Size(960, 600);
        Controls.AddRange(new Control[] { splitContainer, statusStrip, menuStrip });
        splitContainer.SplitterDistance = 480;
    }

    private void SetupControls()
    {
        scaleComboBox.Items.AddRange(new object[] { "2x", "3x", "4x" });
        modelComboBox.Items.AddRange(new object[] { "EDSR (best)", "ESPCN (fast)", "FSRCNN (fast)", "LapSRN" });
        scaleComboBox.SelectedIndex = modelComboBox.SelectedIndex = 0;
        cancelButton.Enabled = false;
        progressBar.Visible = progressLabel.Visible = statusProgressBar.Visible = false;
        Load += (sender, e) => ShowTrialStatus();
        openFilesToolStripMenuItem.Click += addFilesButton_Click;
        addFilesButton.Click += addFilesButton_Click;
        openFolderToolStripMenuItem.Click += (sender, e) =>
        {
            if (folderBrowserDialog.ShowDialog() == DialogResult.OK)
            {
                AddPaths(Directory.GetFiles(folderBrowserDialog.SelectedPath));
            }
        };
        removeFilesButton.Click += (sender, e) => RemoveSelectedFiles();
        browseOutputButton.Click += (sender, e) =>
        {
            if (folderBrowserDialog.ShowDialog() == DialogResult.OK)
            {
                outputFolderTextBox.Text = folderBrowserDialog.SelectedPath;
            }
        };
        startButton.Click += (sender, e) => StartProcessingAsync();
        cancelButton.Click += (sender, e) => cancellationTokenSource?.Cancel();
        exitToolStripMenuItem.Click += (sender, e) => Close();
        aboutToolStripMenuItem.Click += (sender, e) => MessageBox.Show("Image Upscaler", "About");
        fileListView.SelectedIndexChanged += (sender, e) =>
        {
            if (fileListView.SelectedItems.Count > 0)
            {
                ShowPreview(((ImageEntry)fileListView.SelectedItems[0].Tag).GetFilePath());
            }
        };
    }

    private void addFilesButton_Click(object sender, EventArgs e)
    {
        if (openFileDialog.ShowDialog() == DialogResult.OK)
        {
            AddPaths(openFileDialog.FileNames);
        }
    }
}
