/*
 * Prompt form with a label, a text box and an OK button that closes it with DialogResult.OK.
 */
using System.ComponentModel;
using System.Windows.Forms;

public sealed partial class InputDialog : Form
{
    private IContainer components;
    private Label promptLabel;
    private TextBox inputTextBox;
    private Button okButton;

    public InputDialog()
    {
        InitializeComponent();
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
    /// Docking handles the last added control first, so the label lands above the text box.
    /// </summary>
    private void InitializeComponent()
    {
        promptLabel = new Label { Dock = DockStyle.Top };
        inputTextBox = new TextBox { Dock = DockStyle.Top };
        okButton = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
        Controls.AddRange(new Control[] { inputTextBox, promptLabel, okButton });
        AcceptButton = okButton;
    }
}
