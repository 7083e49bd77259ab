namespace TalveRa.JalbeTec
{
    partial class dlgPickCompany : global::System.Windows.Forms.Form
    {
        // Form overrides dispose to clean up the component list.
        [global::System.Diagnostics.DebuggerNonUserCode]
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && components != null)
                {
                    components.Dispose();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        private global::System.ComponentModel.Container components;

        // NOTE: The following procedure is required by the Windows Form Designer
        // It can be modified using the Windows Form Designer.  
        // Do not modify it using the code editor.
        [global::System.Diagnostics.DebuggerStepThrough()]
        private void InitializeComponent()
        {
            global::System.ComponentModel.ComponentResourceManager resources = new global::System.ComponentModel.ComponentResourceManager(typeof(dlgPickCompany));
            TableLayoutPanel1 = new global::System.Windows.Forms.TableLayoutPanel();
            OK_Button = new global::System.Windows.Forms.Button();
            OK_Button.Click += new global::System.EventHandler(OK_Button_Click);
            Cancel_Button = new global::System.Windows.Forms.Button();
            Cancel_Button.Click += new global::System.EventHandler(Cancel_Button_Click);
            cboCompanies = new global::System.Windows.Forms.ComboBox();
            Label1 = new global::System.Windows.Forms.Label();
            TableLayoutPanel1.SuspendLayout();
            SuspendLayout();
            // 
            // TableLayoutPanel1
            // 
            resources.ApplyResources(TableLayoutPanel1, "TableLayoutPanel1");
            TableLayoutPanel1.Controls.Add(OK_Button, 0, 0);
            TableLayoutPanel1.Controls.Add(Cancel_Button, 1, 0);
            TableLayoutPanel1.Name = "TableLayoutPanel1";
            // 
            // OK_Button
            // 
            resources.ApplyResources(OK_Button, "OK_Button");
            OK_Button.Name = "OK_Button";
            // 
            // Cancel_Button
            // 
            resources.ApplyResources(Cancel_Button, "Cancel_Button");
            Cancel_Button.DialogResult = global::System.Windows.Forms.DialogResult.Cancel;
            Cancel_Button.Name = "Cancel_Button";
            // 
            // cboCompanies
            // 
            cboCompanies.DropDownStyle = global::System.Windows.Forms.ComboBoxStyle.DropDownList;
            cboCompanies.FormattingEnabled = true;
            resources.ApplyResources(cboCompanies, "cboCompanies");
            cboCompanies.Name = "cboCompanies";
            // 
            // Label1
            // 
            resources.ApplyResources(Label1, "Label1");
            Label1.Name = "Label1";
            // 
            // dlgPickCompany
            // 
            AcceptButton = OK_Button;
            resources.ApplyResources(this, "$this");
            AutoScaleMode = global::System.Windows.Forms.AutoScaleMode.Font;
            CancelButton = Cancel_Button;
            Controls.Add(Label1);
            Controls.Add(cboCompanies);
            Controls.Add(TableLayoutPanel1);
            FormBorderStyle = global::System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "dlgPickCompany";
            Activated += new global::System.EventHandler(dlgPickCompany_Activated);
            Load += new global::System.EventHandler(dlgPickCompany_Load);
            Shown += new global::System.EventHandler(dlgPickCompany_Shown);
            TableLayoutPanel1.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }

        internal global::System.Windows.Forms.TableLayoutPanel TableLayoutPanel1;
        internal global::System.Windows.Forms.Button OK_Button;
        internal global::System.Windows.Forms.Button Cancel_Button;
        internal global::System.Windows.Forms.ComboBox cboCompanies;
        internal global::System.Windows.Forms.Label Label1;
    }
}
