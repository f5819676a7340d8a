using System;
using System.Drawing;
using System.Windows.Forms;

namespace PelraNix
{
    /// <summary>
    /// Shows an error: the given message (or the exception's own), the full exception text below
    /// it, and a Close button. Built in code, like the EULA dialog.
    /// </summary>
    public class frmErrorDialog : Form
    {
        public frmErrorDialog(Exception exception, string message)
        {
            Text = "LansaTia Installer Error";
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(560, 420);
            MinimizeBox = false;
            MaximizeBox = false;
            ShowIcon = false;

            Label lblMessage = new Label();
            // A null or empty message falls back to the exception's own message. The exception
            // itself must not be null.
            lblMessage.Text = string.IsNullOrEmpty(message) ? exception.Message : message;
            lblMessage.SetBounds(12, 12, ClientSize.Width - 24, 80);
            lblMessage.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            TextBox txtDetails = new TextBox();
            txtDetails.Multiline = true;
            txtDetails.ReadOnly = true;
            txtDetails.ScrollBars = ScrollBars.Both;
            txtDetails.WordWrap = false;
            // All line endings become CRLF, which a multiline TextBox needs to break lines. LF is
            // first collapsed so that existing CRLFs do not gain a second CR. For example,
            // "a\r\nb\nc" becomes "a\r\nb\r\nc".
            txtDetails.Text = exception.ToString().Replace("\r\n", "\n").Replace("\n", "\r\n");
            // The box starts below the label (12 + 80 = 92, plus a gap) and leaves 145 pixels at
            // the bottom for the Close button.
            txtDetails.SetBounds(12, 100, ClientSize.Width - 24, ClientSize.Height - 145);
            txtDetails.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            Button btnClose = new Button();
            btnClose.Text = "Close";
            btnClose.SetBounds(ClientSize.Width - 88, ClientSize.Height - 35, 75, 23);
            btnClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnClose.Click += delegate { Close(); };
            CancelButton = btnClose;
            // Both Enter and Escape close the dialog.
            AcceptButton = btnClose;

            Controls.Add(lblMessage);
            Controls.Add(txtDetails);
            Controls.Add(btnClose);
            ActiveControl = btnClose;
        }
    }
}
