namespace Cytera.ApplicationLauncherPlugin.Gui.Controls.Forms
{
	partial class UpdateProgressForm
	{
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
			this.OverallProgressBar = new System.Windows.Forms.ProgressBar();
			this.IndividualProgressBar = new System.Windows.Forms.ProgressBar();
			this.OverallProgressLabel = new System.Windows.Forms.Label();
			this.IndividualProgressLabel = new System.Windows.Forms.Label();
			this.TheCancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// OverallProgressBar
			// 
			this.OverallProgressBar.Location = new System.Drawing.Point(12, 24);
			this.OverallProgressBar.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			this.OverallProgressBar.Name = "OverallProgressBar";
			this.OverallProgressBar.Size = new System.Drawing.Size(349, 19);
			this.OverallProgressBar.TabIndex = 0;
			// 
			// IndividualProgressBar
			// 
			this.IndividualProgressBar.Location = new System.Drawing.Point(12, 70);
			this.IndividualProgressBar.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			this.IndividualProgressBar.Name = "IndividualProgressBar";
			this.IndividualProgressBar.Size = new System.Drawing.Size(349, 19);
			this.IndividualProgressBar.TabIndex = 1;
			// 
			// OverallProgressLabel
			// 
			this.OverallProgressLabel.AutoEllipsis = true;
			this.OverallProgressLabel.Location = new System.Drawing.Point(12, 9);
			this.OverallProgressLabel.Name = "OverallProgressLabel";
			this.OverallProgressLabel.Size = new System.Drawing.Size(349, 13);
			this.OverallProgressLabel.TabIndex = 2;
			// 
			// IndividualProgressLabel
			// 
			this.IndividualProgressLabel.AutoEllipsis = true;
			this.IndividualProgressLabel.Location = new System.Drawing.Point(12, 55);
			this.IndividualProgressLabel.Name = "IndividualProgressLabel";
			this.IndividualProgressLabel.Size = new System.Drawing.Size(349, 13);
			this.IndividualProgressLabel.TabIndex = 3;
			// 
			// TheCancelButton
			// 
			this.TheCancelButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
			this.TheCancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.TheCancelButton.Location = new System.Drawing.Point(149, 101);
			this.TheCancelButton.Name = "TheCancelButton";
			this.TheCancelButton.Size = new System.Drawing.Size(75, 23);
			this.TheCancelButton.TabIndex = 4;
			this.TheCancelButton.Text = "Cancel";
			this.TheCancelButton.UseVisualStyleBackColor = true;
			// 
			// UpdateProgressForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(373, 136);
			this.ControlBox = false;
			this.Controls.Add(this.TheCancelButton);
			this.Controls.Add(this.IndividualProgressLabel);
			this.Controls.Add(this.OverallProgressLabel);
			this.Controls.Add(this.IndividualProgressBar);
			this.Controls.Add(this.OverallProgressBar);
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "UpdateProgressForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.ResumeLayout(false);
		}

		#endregion

		public System.Windows.Forms.ProgressBar OverallProgressBar;
		public System.Windows.Forms.ProgressBar IndividualProgressBar;
		public System.Windows.Forms.Label OverallProgressLabel;
		public System.Windows.Forms.Label IndividualProgressLabel;
		public System.Windows.Forms.Button TheCancelButton;
	}
}
