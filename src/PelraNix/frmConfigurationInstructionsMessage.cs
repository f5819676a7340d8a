using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using LansaTia.JSON;

namespace PelraNix
{
    /// <summary>
    /// Shows one configuration instruction sent by the update server: its title and text, its
    /// "url" as a link, and a Close button. Built in code, like the EULA dialog.
    /// </summary>
    public class frmConfigurationInstructionsMessage : Form
    {
        private readonly Label lblText = new Label();
        private readonly LinkLabel lnkUrl = new LinkLabel();

        public frmConfigurationInstructionsMessage()
        {
            Text = "LansaTia Configuration Instructions";
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(520, 340);
            MinimizeBox = false;
            MaximizeBox = false;
            ShowIcon = false;

            // The layout is computed from ClientSize after Size is set, and the anchors keep it as
            // the form resizes. The label leaves the bottom 90 pixels for the link (at height −
            // 70) and the button (at height − 35).
            lblText.SetBounds(12, 12, ClientSize.Width - 24, ClientSize.Height - 90);
            lblText.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            lnkUrl.SetBounds(12, ClientSize.Height - 70, ClientSize.Width - 24, 20);
            lnkUrl.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            lnkUrl.Visible = false;
            // The link's own text is the address passed to Process.Start, so the address shown is
            // always the one opened.
            lnkUrl.LinkClicked += delegate { Process.Start(lnkUrl.Text); };

            Button btnClose = new Button();
            btnClose.Text = "Close";
            btnClose.SetBounds(ClientSize.Width - 88, ClientSize.Height - 35, 75, 23);
            btnClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnClose.Click += delegate { Close(); };
            // Escape closes the dialog through the Close button.
            CancelButton = btnClose;

            Controls.Add(lblText);
            Controls.Add(lnkUrl);
            Controls.Add(btnClose);
            ActiveControl = btnClose;
        }

        public void LoadMessage(JsonObject msg)
        {
            // A missing or null title keeps the default caption set in the constructor.
            if (msg.ContainsKey("title") && msg["title"] != null)
            {
                Text = msg["title"].ToString();
            }
            lblText.Text = msg.ContainsKey("text") && msg["text"] != null ? msg["text"].ToString() : "";
            // This only ever shows the link and never hides it. A later call whose message has no
            // "url" leaves the earlier link visible.
            if (msg.ContainsKey("url") && msg["url"] != null && msg["url"].ToString() != "")
            {
                lnkUrl.Text = msg["url"].ToString();
                lnkUrl.Visible = true;
            }
        }
    }
}
