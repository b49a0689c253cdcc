namespace UpdateFromPosIbmSa {
	partial class MainForm {
		private System.ComponentModel.IContainer components = null;

		private System.Windows.Forms.Button cancelButton;
		private System.Windows.Forms.Button processItemFileButton;
		private System.Windows.Forms.Button importItemFileButton;
		private System.Windows.Forms.ListBox messagesListBox;
		private System.Windows.Forms.CheckBox chkGroups;

		protected override void Dispose(bool disposing) {
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		private void InitializeComponent() {
			this.cancelButton = new System.Windows.Forms.Button();
			this.processItemFileButton = new System.Windows.Forms.Button();
			this.importItemFileButton = new System.Windows.Forms.Button();
			this.messagesListBox = new System.Windows.Forms.ListBox();
			this.chkGroups = new System.Windows.Forms.CheckBox();
			this.SuspendLayout();
			// 
			// cancelButton
			// 
			this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.cancelButton.Location = new System.Drawing.Point(479, 12);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(75, 23);
			this.cancelButton.TabIndex = 1;
			this.cancelButton.Text = "Cancel";
			this.cancelButton.UseVisualStyleBackColor = true;
			this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
			// 
			// processItemFileButton
			// 
			this.processItemFileButton.Location = new System.Drawing.Point(93, 12);
			this.processItemFileButton.Name = "processItemFileButton";
			this.processItemFileButton.Size = new System.Drawing.Size(75, 23);
			this.processItemFileButton.TabIndex = 2;
			this.processItemFileButton.Text = "Process";
			this.processItemFileButton.UseVisualStyleBackColor = true;
			this.processItemFileButton.Click += new System.EventHandler(this.processItemFileButton_Click);
			// 
			// importItemFileButton
			// 
			this.importItemFileButton.Location = new System.Drawing.Point(12, 12);
			this.importItemFileButton.Name = "importItemFileButton";
			this.importItemFileButton.Size = new System.Drawing.Size(75, 23);
			this.importItemFileButton.TabIndex = 3;
			this.importItemFileButton.Text = "Import";
			this.importItemFileButton.UseVisualStyleBackColor = true;
			this.importItemFileButton.Click += new System.EventHandler(this.importItemFileButton_Click);
			// 
			// messagesListBox
			// 
			this.messagesListBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
			| System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.messagesListBox.FormattingEnabled = true;
			this.messagesListBox.Location = new System.Drawing.Point(12, 41);
			this.messagesListBox.Name = "messagesListBox";
			this.messagesListBox.Size = new System.Drawing.Size(542, 472);
			this.messagesListBox.TabIndex = 4;
			// 
			// chkGroups
			// 
			this.chkGroups.AutoSize = true;
			this.chkGroups.Checked = true;
			this.chkGroups.CheckState = System.Windows.Forms.CheckState.Checked;
			this.chkGroups.Location = new System.Drawing.Point(174, 16);
			this.chkGroups.Name = "chkGroups";
			this.chkGroups.Size = new System.Drawing.Size(157, 17);
			this.chkGroups.TabIndex = 5;
			this.chkGroups.Text = "Create 'FIX' Product Groups";
			this.chkGroups.UseVisualStyleBackColor = true;
			// 
			// MainForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(566, 521);
			this.Controls.Add(this.chkGroups);
			this.Controls.Add(this.messagesListBox);
			this.Controls.Add(this.importItemFileButton);
			this.Controls.Add(this.processItemFileButton);
			this.Controls.Add(this.cancelButton);
			this.Name = "MainForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Update from IbmSa";
			this.Load += new System.EventHandler(this.UpdateFromIbmSaForm_Load);
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion
	}
}
