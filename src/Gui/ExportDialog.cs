using System;
using System.Drawing;
using System.Windows.Forms;

namespace BrataDex.Gui
{
    /// <summary>
    /// Asks where an account's copies go: a root folder (they land in its subfolder named after the
    /// account) and whether they are marked done afterwards. OK is enabled only with a folder.
    /// </summary>
    internal sealed class ExportDialog : Form
    {
        private readonly TextBox folderBox = new TextBox();
        private readonly CheckBox markDoneBox = new CheckBox();
        private readonly Button exportButton = new Button();

        public ExportDialog(string accountLabel, string accountKey, int fileCount)
        {
            Text = "BrataDex – Exportieren";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(560, 190);

            Label account = new Label { Text = "Beitragskonto: " + accountLabel, AutoSize = false, AutoEllipsis = true, Location = new Point(12, 12), Size = new Size(536, 20) };
            Label what = new Label
            {
                Text = (fileCount == 1 ? "1 Datei wird" : fileCount + " Dateien werden") + " in den Unterordner \u201E" + accountKey
                    + "\u201C kopiert; vorhandene Dateien werden nicht überschrieben.",
                AutoSize = false,
                Location = new Point(12, 36),
                Size = new Size(536, 34)
            };
            Label folderLabel = new Label { Text = "Zielordner:", AutoSize = true, Location = new Point(12, 82) };
            folderBox.Location = new Point(90, 78);
            folderBox.Size = new Size(340, 23);
            folderBox.TextChanged += delegate { exportButton.Enabled = TargetRoot.Length > 0; };
            Button browseButton = new Button { Text = "Durchsuchen …", Location = new Point(438, 77), Size = new Size(110, 26) };
            browseButton.Click += delegate { Browse(); };
            markDoneBox.Text = "Danach als erledigt markieren";
            markDoneBox.AutoSize = true;
            markDoneBox.Location = new Point(90, 112);

            exportButton.Text = "Exportieren";
            exportButton.DialogResult = DialogResult.OK;
            exportButton.Enabled = false;
            exportButton.Size = new Size(120, 28);
            exportButton.Location = new Point(300, 150);
            Button cancelButton = new Button { Text = "Abbrechen", DialogResult = DialogResult.Cancel, Size = new Size(120, 28), Location = new Point(428, 150) };
            AcceptButton = exportButton;
            CancelButton = cancelButton;

            Controls.AddRange(new Control[] { account, what, folderLabel, folderBox, browseButton, markDoneBox, exportButton, cancelButton });
        }

        /// <summary>The chosen root folder; the copies go to its subfolder named after the account.</summary>
        public string TargetRoot
        {
            get { return folderBox.Text.Trim(); }
        }

        public bool MarkDone
        {
            get { return markDoneBox.Checked; }
        }

        private void Browse()
        {
            using (FolderBrowserDialog browser = new FolderBrowserDialog())
            {
                browser.Description = "Ordner für den Export wählen";
                browser.SelectedPath = TargetRoot;
                if (browser.ShowDialog(this) == DialogResult.OK)
                {
                    folderBox.Text = browser.SelectedPath;
                }
            }
        }
    }
}
