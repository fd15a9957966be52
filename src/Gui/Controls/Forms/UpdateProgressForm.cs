/*
 * Progress dialog whose public bars, labels and Cancel button the designer builds.
 */
using System.Windows.Forms;

namespace Cytera.ApplicationLauncherPlugin.Gui.Controls.Forms
{
	public partial class UpdateProgressForm : Form
	{
		public UpdateProgressForm()
		{
			InitializeComponent();
		}
	}
}
