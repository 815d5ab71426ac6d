/*
 * Capture progress is shown in a modal window on one thread while other threads update its texts
 * and close it. The closing flag and the shown event coordinate the two: closeDialog marks the
 * dialog as closing, waits up to 5 s for the window to appear (or for show_progress to skip it),
 * then closes it on the dialog's thread through Invoke. The Cancel button only sets
 * AutoAlignManager's cancel value and does not close the dialog.
 */
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace ALRELIA.GP.gpIsiDevice
{
    /// <summary>
    /// The progress of a capture: three lines of text and a progress bar, optionally a Cancel button.
    /// show_progress and closeDialog each run on a thread of their own.
    /// </summary>
    public class ProgressBarDialog : Form
    {
        private readonly Label[] labels = new Label[3];
        private readonly ProgressBar progressBar = new ProgressBar();
        private readonly Button cancelButton = new Button();
        private readonly ManualResetEvent shown = new ManualResetEvent(false);
        private volatile bool closing;

        public ProgressBarDialog()
        {
            Text = "Fendevo";
            ClientSize = new Size(420, 150);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ControlBox = false;
            for (int i = 0; i < labels.Length; i++)
            {
                labels[i] = new Label { Location = new Point(10, 10 + 22 * i), Size = new Size(400, 20) };
                Controls.Add(labels[i]);
            }
            progressBar.Location = new Point(10, 80);
            progressBar.Size = new Size(400, 20);
            progressBar.Style = ProgressBarStyle.Marquee;
            Controls.Add(progressBar);
            cancelButton.Text = "Cancel";
            cancelButton.Location = new Point(335, 115);
            cancelButton.Visible = false;
            cancelButton.Click += (s, e) => AutoAlignManager.updateCancelVal(true);
            Controls.Add(cancelButton);
            Shown += (s, e) => shown.Set();
        }

        public void enableCancelFeature()
        {
            cancelButton.Visible = true;
        }

        public void updateLabelTexts(string text1, string text2, string text3)
        {
            // A call from another thread is posted to the dialog's thread and returns at once.
            // Before the window handle exists, the labels are set directly.
            if (IsHandleCreated && InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(() => updateLabelTexts(text1, text2, text3)));
                return;
            }
            labels[0].Text = text1;
            labels[1].Text = text2;
            labels[2].Text = text3;
        }

        public void show_progress()
        {
            // If closeDialog already ran, the dialog is never shown.
            if (!closing)
                ShowDialog();
            // This also covers the skipped case, so a waiting closeDialog is released.
            shown.Set();
        }

        public void closeDialog()
        {
            closing = true;
            // This keeps Close from being invoked before the window exists. After 5 s it goes on,
            // and without a handle nothing is closed.
            shown.WaitOne(5000);
            if (IsHandleCreated)
                Invoke(new MethodInvoker(Close));
        }
    }
}
