/*
 * The constructor copies the options into the list, and a null list leaves it empty. OK stays
 * disabled until an item is selected; OK or a double click then stores the item and closes with
 * DialogResult.OK. Cancel or Escape closes with Cancel and leaves selected null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TalveRa.JalbeTec
{
    /// <summary>
    /// Picks one upload table or group from a list; selected holds the list string when OK is pressed.
    /// </summary>
    public class SelectTable : Form
    {
        public string selected;

        public SelectTable(List<string> options)
        {
            InitializeComponent();
            if (options != null) lstOptions.Items.AddRange(options.ToArray());
        }

        private void lstOptions_SelectedIndexChanged(object sender, EventArgs e)
        {
            OK_Button.Enabled = lstOptions.SelectedItem != null;
        }

        private void OK_Button_Click(object sender, EventArgs e)
        {
            // A double click can arrive here while nothing is selected, and the dialog then stays
            // open.
            if (lstOptions.SelectedItem == null) return;
            selected = (string)lstOptions.SelectedItem;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void InitializeComponent()
        {
            lstOptions = new ListBox();
            OK_Button = new Button();
            Cancel_Button = new Button();
            SuspendLayout();
            lstOptions.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            lstOptions.Location = new Point(12, 12);
            lstOptions.Name = "lstOptions";
            lstOptions.Size = new Size(260, 212);
            lstOptions.TabIndex = 0;
            lstOptions.SelectedIndexChanged += lstOptions_SelectedIndexChanged;
            lstOptions.DoubleClick += OK_Button_Click;
            OK_Button.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            OK_Button.Enabled = false;
            OK_Button.Location = new Point(132, 232);
            OK_Button.Name = "OK_Button";
            OK_Button.Size = new Size(67, 23);
            OK_Button.TabIndex = 1;
            OK_Button.Text = "OK";
            OK_Button.Click += OK_Button_Click;
            Cancel_Button.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            Cancel_Button.DialogResult = DialogResult.Cancel;
            Cancel_Button.Location = new Point(205, 232);
            Cancel_Button.Name = "Cancel_Button";
            Cancel_Button.Size = new Size(67, 23);
            Cancel_Button.TabIndex = 2;
            Cancel_Button.Text = "Cancel";
            AcceptButton = OK_Button;
            CancelButton = Cancel_Button;
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(284, 267);
            Controls.Add(lstOptions);
            Controls.Add(OK_Button);
            Controls.Add(Cancel_Button);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "SelectTable";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Select Upload Table";
            ResumeLayout(false);
        }

        internal ListBox lstOptions;
        internal Button OK_Button;
        internal Button Cancel_Button;
    }
}
