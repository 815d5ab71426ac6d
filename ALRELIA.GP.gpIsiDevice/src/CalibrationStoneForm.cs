/*
 * A small modal prompt asking the operator to place the calibration stone; the caller reads OK or
 * Cancel from the dialog result.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ALRELIA.GP.gpIsiDevice
{
    /// <summary>
    /// Asks the operator to place the calibration stone: OK or Cancel.
    /// </summary>
    public class CalibrationStoneForm : Form
    {
        public CalibrationStoneForm()
        {
            Text = "Laser Calibration";
            ClientSize = new Size(360, 110);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(new Label { Text = "Please place the calibration stone in the scanner, close the lid and press OK.", Location = new Point(10, 10), Size = new Size(340, 40) });
            // A button's DialogResult closes a modal form and returns that value, so no click
            // handlers are needed.
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(190, 70) };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(275, 70) };
            Controls.Add(ok);
            Controls.Add(cancel);
            // Enter answers OK and Escape answers Cancel.
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }
}
