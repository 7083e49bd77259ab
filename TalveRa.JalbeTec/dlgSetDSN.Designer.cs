namespace TalveRa.JalbeTec
{
    partial class dlgSetDSN : global::System.Windows.Forms.Form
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
            Label1 = new global::System.Windows.Forms.Label();
            txtServerName = new global::System.Windows.Forms.TextBox();
            txtDatabaseName = new global::System.Windows.Forms.TextBox();
            Label2 = new global::System.Windows.Forms.Label();
            chkTrusted = new global::System.Windows.Forms.CheckBox();
            chkTrusted.CheckedChanged += new global::System.EventHandler(chkTrusted_CheckedChanged);
            txtUserName = new global::System.Windows.Forms.TextBox();
            Label3 = new global::System.Windows.Forms.Label();
            txtPassword = new global::System.Windows.Forms.TextBox();
            Label4 = new global::System.Windows.Forms.Label();
            txtFailoverServer = new global::System.Windows.Forms.TextBox();
            Label5 = new global::System.Windows.Forms.Label();
            cmdOK = new global::System.Windows.Forms.Button();
            cmdOK.Click += new global::System.EventHandler(cmdOK_Click);
            cmdCancel = new global::System.Windows.Forms.Button();
            cmdCancel.Click += new global::System.EventHandler(cmdCancel_Click);
            SuspendLayout();
            // 
            // Label1
            // 
            Label1.AutoSize = true;
            Label1.Location = new global::System.Drawing.Point(9, 15);
            Label1.Name = "Label1";
            Label1.Size = new global::System.Drawing.Size(72, 13);
            Label1.TabIndex = 0;
            Label1.Text = "Server Name:";
            // 
            // txtServerName
            // 
            txtServerName.Location = new global::System.Drawing.Point(103, 12);
            txtServerName.Name = "txtServerName";
            txtServerName.Size = new global::System.Drawing.Size(159, 20);
            txtServerName.TabIndex = 1;
            // 
            // txtDatabaseName
            // 
            txtDatabaseName.Location = new global::System.Drawing.Point(103, 38);
            txtDatabaseName.Name = "txtDatabaseName";
            txtDatabaseName.Size = new global::System.Drawing.Size(159, 20);
            txtDatabaseName.TabIndex = 3;
            // 
            // Label2
            // 
            Label2.AutoSize = true;
            Label2.Location = new global::System.Drawing.Point(9, 41);
            Label2.Name = "Label2";
            Label2.Size = new global::System.Drawing.Size(87, 13);
            Label2.TabIndex = 2;
            Label2.Text = "Database Name:";
            // 
            // chkTrusted
            // 
            chkTrusted.AutoSize = true;
            chkTrusted.Location = new global::System.Drawing.Point(12, 64);
            chkTrusted.Name = "chkTrusted";
            chkTrusted.Size = new global::System.Drawing.Size(119, 17);
            chkTrusted.TabIndex = 4;
            chkTrusted.Text = "Trusted Connection";
            chkTrusted.UseVisualStyleBackColor = true;
            // 
            // txtUserName
            // 
            txtUserName.Location = new global::System.Drawing.Point(103, 87);
            txtUserName.Name = "txtUserName";
            txtUserName.Size = new global::System.Drawing.Size(159, 20);
            txtUserName.TabIndex = 6;
            // 
            // Label3
            // 
            Label3.AutoSize = true;
            Label3.Location = new global::System.Drawing.Point(9, 90);
            Label3.Name = "Label3";
            Label3.Size = new global::System.Drawing.Size(63, 13);
            Label3.TabIndex = 5;
            Label3.Text = "User Name:";
            // 
            // txtPassword
            // 
            txtPassword.Location = new global::System.Drawing.Point(103, 113);
            txtPassword.Name = "txtPassword";
            txtPassword.PasswordChar = '*';
            txtPassword.Size = new global::System.Drawing.Size(159, 20);
            txtPassword.TabIndex = 8;
            // 
            // Label4
            // 
            Label4.AutoSize = true;
            Label4.Location = new global::System.Drawing.Point(9, 116);
            Label4.Name = "Label4";
            Label4.Size = new global::System.Drawing.Size(56, 13);
            Label4.TabIndex = 7;
            Label4.Text = "Password:";
            // 
            // txtFailoverServer
            // 
            txtFailoverServer.Location = new global::System.Drawing.Point(103, 139);
            txtFailoverServer.Name = "txtFailoverServer";
            txtFailoverServer.Size = new global::System.Drawing.Size(159, 20);
            txtFailoverServer.TabIndex = 13;
            // 
            // Label5
            // 
            Label5.AutoSize = true;
            Label5.Location = new global::System.Drawing.Point(9, 142);
            Label5.Name = "Label5";
            Label5.Size = new global::System.Drawing.Size(81, 13);
            Label5.TabIndex = 12;
            Label5.Text = "Failover Server:";
            // 
            // cmdOK
            // 
            cmdOK.Location = new global::System.Drawing.Point(121, 171);
            cmdOK.Name = "cmdOK";
            cmdOK.Size = new global::System.Drawing.Size(67, 23);
            cmdOK.TabIndex = 14;
            cmdOK.Text = "OK";
            cmdOK.UseVisualStyleBackColor = true;
            // 
            // cmdCancel
            // 
            cmdCancel.Location = new global::System.Drawing.Point(195, 171);
            cmdCancel.Name = "cmdCancel";
            cmdCancel.Size = new global::System.Drawing.Size(67, 23);
            cmdCancel.TabIndex = 15;
            cmdCancel.Text = "Cancel";
            cmdCancel.UseVisualStyleBackColor = true;
            // 
            // dlgSetDSN
            // 
            AutoScaleDimensions = new global::System.Drawing.SizeF(6f, 13f);
            AutoScaleMode = global::System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new global::System.Drawing.Size(279, 203);
            Controls.Add(cmdCancel);
            Controls.Add(cmdOK);
            Controls.Add(txtFailoverServer);
            Controls.Add(Label5);
            Controls.Add(txtPassword);
            Controls.Add(Label4);
            Controls.Add(txtUserName);
            Controls.Add(Label3);
            Controls.Add(chkTrusted);
            Controls.Add(txtDatabaseName);
            Controls.Add(Label2);
            Controls.Add(txtServerName);
            Controls.Add(Label1);
            FormBorderStyle = global::System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "dlgSetDSN";
            StartPosition = global::System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Set DSN";
            Load += new global::System.EventHandler(dlgSetDSN_Load);
            ResumeLayout(false);
            PerformLayout();
        }

        internal global::System.Windows.Forms.Label Label1;
        internal global::System.Windows.Forms.TextBox txtServerName;
        internal global::System.Windows.Forms.TextBox txtDatabaseName;
        internal global::System.Windows.Forms.Label Label2;
        internal global::System.Windows.Forms.CheckBox chkTrusted;
        internal global::System.Windows.Forms.TextBox txtUserName;
        internal global::System.Windows.Forms.Label Label3;
        internal global::System.Windows.Forms.TextBox txtPassword;
        internal global::System.Windows.Forms.Label Label4;
        internal global::System.Windows.Forms.TextBox txtFailoverServer;
        internal global::System.Windows.Forms.Label Label5;
        internal global::System.Windows.Forms.Button cmdOK;
        internal global::System.Windows.Forms.Button cmdCancel;
    }
}
