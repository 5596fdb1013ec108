namespace Synergist.WordToXamlLibrary
{
	public partial class CreatingWpf
	{
		private System.ComponentModel.IContainer components = null;

		private System.Windows.Forms.ProgressBar progressBar;

		private System.Windows.Forms.Label status;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (this.components != null))
			{
				this.components.Dispose();
			}

			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.progressBar = new System.Windows.Forms.ProgressBar();
			this.status = new System.Windows.Forms.Label();
			this.SuspendLayout();

			// progressBar
			this.progressBar.Location = new System.Drawing.Point(9, 27);
			this.progressBar.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
			this.progressBar.Maximum = 10;
			this.progressBar.Name = "progressBar";
			this.progressBar.Size = new System.Drawing.Size(194, 19);
			this.progressBar.Step = 1;
			this.progressBar.TabIndex = 0;

			// status
			this.status.AutoSize = true;
			this.status.Location = new System.Drawing.Point(10, 11);
			this.status.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
			this.status.Name = "status";
			this.status.Size = new System.Drawing.Size(165, 13);
			this.status.TabIndex = 1;
			this.status.Text = "Creating a WPF FlowDocument...";

			// CreatingWpf
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(212, 56);
			this.ControlBox = false;
			this.Controls.Add(this.status);
			this.Controls.Add(this.progressBar);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
			this.Name = "CreatingWpf";
			this.Text = "Creating a WPF FlowDocument";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
