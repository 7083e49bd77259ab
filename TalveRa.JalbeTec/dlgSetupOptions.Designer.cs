namespace TalveRa.JalbeTec
{
    using System.Windows.Forms;

    //Form overrides dispose to clean up the component list.
    public partial class dlgSetupOptions : Form
    {
	
	//*** NOTE: The following procedure is required by the Windows Form Designer
	//*** It can be modified using the Windows Form Designer.  
	//*** Do not modify it using the code editor.
        
	[System.Diagnostics.DebuggerStepThrough()]
	override protected void Dispose(bool disposing)
	{
		if (disposing)
		{
			if (components != null)
			{
				components.Dispose();
			}
		}
		base.Dispose(disposing);
	}
	
	//Required by the Windows Form Designer
	private System.ComponentModel.IContainer components;
    internal System.Windows.Forms.CheckBox chkSyncRepNotes;
    internal System.Windows.Forms.TableLayoutPanel TableLayoutPanel1;
    internal System.Windows.Forms.Button butUpdate;
    internal System.Windows.Forms.Button Cancel_Button;
    internal System.Windows.Forms.CheckBox NoTicketSplit;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.TextBox EMailServer;
    private System.Windows.Forms.Label label2;
    private System.Windows.Forms.TextBox EMailPort;
    private System.Windows.Forms.TextBox EMailUserName;
    private System.Windows.Forms.Label label3;
    private System.Windows.Forms.TextBox EMailPassword;
    private System.Windows.Forms.Label label4;
    private System.Windows.Forms.TextBox EMailFrom;
    private System.Windows.Forms.Label label5;
    private System.Windows.Forms.TextBox EMailTo;
    private System.Windows.Forms.Label label6;
    private System.Windows.Forms.TextBox EMailSubject;
    private System.Windows.Forms.Label label7;
    private System.Windows.Forms.Label label8;
    internal System.Windows.Forms.CheckBox EMailSecure;
    private System.Windows.Forms.Label label9;
    internal System.Windows.Forms.CheckBox DoNotForceStock;
    private System.Windows.Forms.TextBox tCompanyName;
    private System.Windows.Forms.Label label10;
    private Button btnResetStatus;
    //NOTE: The following procedure is required by the Windows Form Designer
	//It can be modified using the Windows Form Designer.  
	//Do not modify it using the code editor.
	[System.Diagnostics.DebuggerStepThrough()]
	private void InitializeComponent()
	{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(dlgSetupOptions));
            chkSyncRepNotes = new System.Windows.Forms.CheckBox();
            TableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            butUpdate = new System.Windows.Forms.Button();
            Cancel_Button = new System.Windows.Forms.Button();
            NoTicketSplit = new System.Windows.Forms.CheckBox();
            label1 = new System.Windows.Forms.Label();
            EMailServer = new System.Windows.Forms.TextBox();
            label2 = new System.Windows.Forms.Label();
            EMailPort = new System.Windows.Forms.TextBox();
            EMailUserName = new System.Windows.Forms.TextBox();
            label3 = new System.Windows.Forms.Label();
            EMailPassword = new System.Windows.Forms.TextBox();
            label4 = new System.Windows.Forms.Label();
            EMailFrom = new System.Windows.Forms.TextBox();
            label5 = new System.Windows.Forms.Label();
            EMailTo = new System.Windows.Forms.TextBox();
            label6 = new System.Windows.Forms.Label();
            EMailSubject = new System.Windows.Forms.TextBox();
            label7 = new System.Windows.Forms.Label();
            label8 = new System.Windows.Forms.Label();
            EMailSecure = new System.Windows.Forms.CheckBox();
            label9 = new System.Windows.Forms.Label();
            DoNotForceStock = new System.Windows.Forms.CheckBox();
            tCompanyName = new System.Windows.Forms.TextBox();
            label10 = new System.Windows.Forms.Label();
            btnResetStatus = new Button();
            TableLayoutPanel1.SuspendLayout();
            SuspendLayout();
            // 
            // chkSyncRepNotes
            // 
            chkSyncRepNotes.AutoSize = true;
            chkSyncRepNotes.Location = new System.Drawing.Point(12, 12);
            chkSyncRepNotes.Name = "chkSyncRepNotes";
            chkSyncRepNotes.Size = new System.Drawing.Size(110, 17);
            chkSyncRepNotes.TabIndex = 0;
            chkSyncRepNotes.Text = "Synch Rep Notes";
            chkSyncRepNotes.UseVisualStyleBackColor = true;
            // 
            // TableLayoutPanel1
            // 
            TableLayoutPanel1.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            TableLayoutPanel1.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            TableLayoutPanel1.ColumnCount = 2;
            TableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 34F));
            TableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 33F));
            TableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 33F));
            TableLayoutPanel1.Controls.Add(butUpdate, 0, 0);
            TableLayoutPanel1.Controls.Add(Cancel_Button, 1, 0);
            TableLayoutPanel1.Location = new System.Drawing.Point(180, 409);
            TableLayoutPanel1.Name = "TableLayoutPanel1";
            TableLayoutPanel1.RowCount = 1;
            TableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            TableLayoutPanel1.Size = new System.Drawing.Size(179, 29);
            TableLayoutPanel1.TabIndex = 112;
            // 
            // butUpdate
            // 
            butUpdate.Anchor = System.Windows.Forms.AnchorStyles.None;
            butUpdate.Location = new System.Drawing.Point(11, 3);
            butUpdate.Name = "butUpdate";
            butUpdate.Size = new System.Drawing.Size(67, 23);
            butUpdate.TabIndex = 19;
            butUpdate.Text = "OK";
            butUpdate.Click += butUpdate_Click;
            // 
            // Cancel_Button
            // 
            Cancel_Button.Anchor = System.Windows.Forms.AnchorStyles.None;
            Cancel_Button.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            Cancel_Button.Location = new System.Drawing.Point(101, 3);
            Cancel_Button.Name = "Cancel_Button";
            Cancel_Button.Size = new System.Drawing.Size(67, 23);
            Cancel_Button.TabIndex = 20;
            Cancel_Button.Text = "Close";
            // 
            // NoTicketSplit
            // 
            NoTicketSplit.AutoSize = true;
            NoTicketSplit.Location = new System.Drawing.Point(12, 35);
            NoTicketSplit.Name = "NoTicketSplit";
            NoTicketSplit.Size = new System.Drawing.Size(117, 17);
            NoTicketSplit.TabIndex = 1;
            NoTicketSplit.Text = "Do not split Tickets";
            NoTicketSplit.UseVisualStyleBackColor = true;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(10, 166);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(67, 13);
            label1.TabIndex = 3;
            label1.Text = "EMail Server";
            // 
            // EMailServer
            // 
            EMailServer.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            EMailServer.Location = new System.Drawing.Point(100, 163);
            EMailServer.Name = "EMailServer";
            EMailServer.Size = new System.Drawing.Size(256, 20);
            EMailServer.TabIndex = 4;
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new System.Drawing.Point(10, 194);
            label2.Name = "label2";
            label2.Size = new System.Drawing.Size(55, 13);
            label2.TabIndex = 5;
            label2.Text = "EMail Port";
            // 
            // EMailPort
            // 
            EMailPort.Location = new System.Drawing.Point(100, 191);
            EMailPort.Name = "EMailPort";
            EMailPort.Size = new System.Drawing.Size(43, 20);
            EMailPort.TabIndex = 6;
            // 
            // EMailUserName
            // 
            EMailUserName.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            EMailUserName.Location = new System.Drawing.Point(100, 217);
            EMailUserName.Name = "EMailUserName";
            EMailUserName.Size = new System.Drawing.Size(256, 20);
            EMailUserName.TabIndex = 8;
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new System.Drawing.Point(10, 220);
            label3.Name = "label3";
            label3.Size = new System.Drawing.Size(84, 13);
            label3.TabIndex = 7;
            label3.Text = "EMail Username";
            // 
            // EMailPassword
            // 
            EMailPassword.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            EMailPassword.Location = new System.Drawing.Point(100, 243);
            EMailPassword.Name = "EMailPassword";
            EMailPassword.PasswordChar = '*';
            EMailPassword.Size = new System.Drawing.Size(256, 20);
            EMailPassword.TabIndex = 10;
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.Location = new System.Drawing.Point(10, 246);
            label4.Name = "label4";
            label4.Size = new System.Drawing.Size(82, 13);
            label4.TabIndex = 9;
            label4.Text = "EMail Password";
            // 
            // EMailFrom
            // 
            EMailFrom.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            EMailFrom.Location = new System.Drawing.Point(100, 299);
            EMailFrom.Name = "EMailFrom";
            EMailFrom.Size = new System.Drawing.Size(256, 20);
            EMailFrom.TabIndex = 13;
            // 
            // label5
            // 
            label5.AutoSize = true;
            label5.Location = new System.Drawing.Point(10, 302);
            label5.Name = "label5";
            label5.Size = new System.Drawing.Size(59, 13);
            label5.TabIndex = 12;
            label5.Text = "EMail From";
            // 
            // EMailTo
            // 
            EMailTo.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            EMailTo.Location = new System.Drawing.Point(100, 325);
            EMailTo.Name = "EMailTo";
            EMailTo.Size = new System.Drawing.Size(256, 20);
            EMailTo.TabIndex = 15;
            // 
            // label6
            // 
            label6.AutoSize = true;
            label6.Location = new System.Drawing.Point(10, 328);
            label6.Name = "label6";
            label6.Size = new System.Drawing.Size(49, 13);
            label6.TabIndex = 14;
            label6.Text = "EMail To";
            // 
            // EMailSubject
            // 
            EMailSubject.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            EMailSubject.Location = new System.Drawing.Point(100, 351);
            EMailSubject.Name = "EMailSubject";
            EMailSubject.Size = new System.Drawing.Size(256, 20);
            EMailSubject.TabIndex = 17;
            // 
            // label7
            // 
            label7.AutoSize = true;
            label7.Location = new System.Drawing.Point(10, 354);
            label7.Name = "label7";
            label7.Size = new System.Drawing.Size(72, 13);
            label7.TabIndex = 16;
            label7.Text = "EMail Subject";
            // 
            // label8
            // 
            label8.AutoSize = true;
            label8.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            label8.Location = new System.Drawing.Point(10, 137);
            label8.Name = "label8";
            label8.Size = new System.Drawing.Size(118, 13);
            label8.TabIndex = 2;
            label8.Text = "Alert EMail Settings";
            // 
            // EMailSecure
            // 
            EMailSecure.AutoSize = true;
            EMailSecure.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
            EMailSecure.Location = new System.Drawing.Point(12, 377);
            EMailSecure.Name = "EMailSecure";
            EMailSecure.Size = new System.Drawing.Size(116, 17);
            EMailSecure.TabIndex = 18;
            EMailSecure.Text = "Email Secure Send";
            EMailSecure.UseVisualStyleBackColor = true;
            // 
            // label9
            // 
            label9.AutoSize = true;
            label9.Location = new System.Drawing.Point(65, 273);
            label9.Name = "label9";
            label9.Size = new System.Drawing.Size(291, 13);
            label9.TabIndex = 11;
            label9.Text = "Use ; to separate email address to send to multiple recipients";
            // 
            // DoNotForceStock
            // 
            DoNotForceStock.AutoSize = true;
            DoNotForceStock.Location = new System.Drawing.Point(12, 58);
            DoNotForceStock.Name = "DoNotForceStock";
            DoNotForceStock.Size = new System.Drawing.Size(150, 17);
            DoNotForceStock.TabIndex = 113;
            DoNotForceStock.Text = "Do not force stock update";
            DoNotForceStock.UseVisualStyleBackColor = true;
            // 
            // tCompanyName
            // 
            tCompanyName.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            tCompanyName.Location = new System.Drawing.Point(103, 95);
            tCompanyName.Name = "tCompanyName";
            tCompanyName.Size = new System.Drawing.Size(256, 20);
            tCompanyName.TabIndex = 115;
            // 
            // label10
            // 
            label10.AutoSize = true;
            label10.Location = new System.Drawing.Point(10, 98);
            label10.Name = "label10";
            label10.Size = new System.Drawing.Size(82, 13);
            label10.TabIndex = 114;
            label10.Text = "Company Name";
            // 
            // btnResetStatus
            // 
            btnResetStatus.Location = new System.Drawing.Point(12, 412);
            btnResetStatus.Name = "btnResetStatus";
            btnResetStatus.Size = new System.Drawing.Size(75, 23);
            btnResetStatus.TabIndex = 116;
            btnResetStatus.Text = "Reset Status";
            btnResetStatus.UseVisualStyleBackColor = true;
            btnResetStatus.Click += btnResetStatus_Click;
            // 
            // dlgSetupOptions
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(368, 450);
            Controls.Add(btnResetStatus);
            Controls.Add(tCompanyName);
            Controls.Add(label10);
            Controls.Add(DoNotForceStock);
            Controls.Add(label9);
            Controls.Add(EMailSecure);
            Controls.Add(label8);
            Controls.Add(EMailSubject);
            Controls.Add(label7);
            Controls.Add(EMailTo);
            Controls.Add(label6);
            Controls.Add(EMailFrom);
            Controls.Add(label5);
            Controls.Add(EMailPassword);
            Controls.Add(label4);
            Controls.Add(EMailUserName);
            Controls.Add(label3);
            Controls.Add(EMailPort);
            Controls.Add(label2);
            Controls.Add(EMailServer);
            Controls.Add(label1);
            Controls.Add(NoTicketSplit);
            Controls.Add(TableLayoutPanel1);
            Controls.Add(chkSyncRepNotes);
            Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            Name = "dlgSetupOptions";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "Setup Link Options";
            Load += dlgSetupOptions_Load;
            TableLayoutPanel1.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();

	}
    }

}
