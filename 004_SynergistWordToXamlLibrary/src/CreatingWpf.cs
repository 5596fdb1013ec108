/*
 * Modal progress dialog: the constructor sets how many steps fill the bar, and each StepProgress
 * call advances it by one step and replaces the status text.
 */
using System.Windows.Forms;

namespace Synergist.WordToXamlLibrary
{
	public partial class CreatingWpf : Form, IProgress
	{
		public CreatingWpf(int steps)
		{
			this.InitializeComponent();
			this.progressBar.Maximum = steps;
		}

		public void StepProgress(string statusText)
		{
			this.progressBar.PerformStep();
			this.status.Text = statusText;
		}
	}
}
