/*
 * Shows a file dialog that starts in the folder of the descriptor's log file, and opens the chosen
 * file with the program the shell associates with it. Cancelling the dialog still returns
 * Succeeded.
 */
using Cytera.Mesa.Gui.Action.Handle;
using Cytera.Verde.Application;
using System;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;

namespace Cytera.ApplicationLauncherPlugin.Gui.Action.Handle.Strategy.Window
{
	public class OpenLogFileStrategy : ProcessApplicationDescriptorStrategy
	{
		#region Overrides Gui.Action.Handle.BaseStrategy

		protected override ActionResponse ProcessApplicationDescriptorHook(ActionRequest actionRequest, Control control, ApplicationDescriptor applicationDescriptor)
		{
			string logFilePath = applicationDescriptor.LogFilePath;
			try
			{
				FileInfo logFileInfo = new FileInfo(logFilePath);
				DirectoryInfo logDirInfo = logFileInfo.Directory;
				using (OpenFileDialog dialog = new OpenFileDialog())
				{
					dialog.InitialDirectory = logDirInfo.FullName;
					dialog.Filter = "Log files (*.log)|*.log|All files (*.*)|*.*";
					DialogResult result = dialog.ShowDialog(control);
					if (result == DialogResult.OK)
					{
						string logFile = dialog.FileName;
						try
						{
							// Shell execution with the open verb hands the file to its associated
							// program; any failure here is reported as an open failure and returns
							// Failed.
							ProcessStartInfo psi = new ProcessStartInfo();
							psi.UseShellExecute = true;
							psi.Verb = "open";
							psi.FileName = logFile;
							Process.Start(psi);
						}
						catch (Exception)
						{
							MessageBox.Show(string.Format("The log file '{0}' could not be opened.", logFile), "Open Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
							return ActionResponse.Failed;
						}
					}
				}
			}
			catch (Exception)
			{
				// Any other exception, such as one from an invalid LogFilePath or from showing the
				// dialog, is reported as a missing directory.
				MessageBox.Show("The log file directory could not be found.", "Directory Not Found", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return ActionResponse.Failed;
			}

			return ActionResponse.Succeeded;
		}

		#endregion
	}
}
