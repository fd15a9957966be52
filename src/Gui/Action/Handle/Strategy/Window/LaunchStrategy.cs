/*
 * Launches the selected application through the plugin singleton and exits the launcher when a
 * descriptor comes back. A null UpdateUrl yields Failed. Any exception from LaunchApplication also
 * yields Failed, after it is logged to the console and shown in an error dialog. A null result
 * yields Aborted and closes nothing.
 */
using Cytera.ApplicationLauncherPlugin.Application;
using Cytera.Mesa.Gui.Action.Handle;
using Cytera.Verde.Application;
using System;
using System.Windows.Forms;

namespace Cytera.ApplicationLauncherPlugin.Gui.Action.Handle.Strategy.Window
{
	public class LaunchStrategy : ProcessApplicationDescriptorStrategy
	{
		#region Constants

		protected const string ExitActionKey = "Exit";

		#endregion

		#region Overrides Gui.Action.Handle.BaseStrategy

		protected override ActionResponse ProcessApplicationDescriptorHook(ActionRequest actionRequest, Control control, ApplicationDescriptor applicationDescriptor)
		{
			string updateUrl = applicationDescriptor.UpdateUrl;
			if (updateUrl == null)
			{
				return ActionResponse.Failed;
			}

			string failureMessage = null;
			ApplicationDescriptor remoteApplicationDescriptor = null;
			try
			{
				remoteApplicationDescriptor = Application.ApplicationLauncherPlugin.Instance.LaunchApplication(updateUrl);
			}
			catch (Exception e)
			{
				Console.WriteLine(e);
				failureMessage = string.Format("The application '{0}' could not be started.\r\n{1}", applicationDescriptor.DisplayName, e.Message);
				MessageBox.Show(failureMessage, "Error Starting Application", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return ActionResponse.Failed;
			}

			if (remoteApplicationDescriptor == null)
			{
				return ActionResponse.Aborted;
			}

			// The Exit action is dispatched through the control first, then Application.Exit
			// closes all open forms and ends the message loops.
			DispatchAction(ExitActionKey, control);
			System.Windows.Forms.Application.Exit();

			return ActionResponse.Succeeded;
		}

		#endregion
	}
}
