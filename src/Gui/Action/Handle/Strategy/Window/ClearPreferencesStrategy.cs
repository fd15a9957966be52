/*
 * Deletes the user-specific XML file of the selected application descriptor, and shows an error
 * dialog and returns Failed if the delete throws. Invoke calls the one-argument ProcessData
 * overload rather than the two-argument call the descriptor base class makes.
 */
using Cytera.Mesa.Gui.Action.Handle;
using Cytera.Verde.Application;
using System;
using System.IO;
using System.Windows.Forms;

namespace Cytera.ApplicationLauncherPlugin.Gui.Action.Handle.Strategy.Window
{
	public class ClearPreferencesStrategy : ProcessApplicationDescriptorStrategy
	{
		#region Public Methods

		public override ActionResponse Invoke(ActionRequest actionRequest)
		{
			return ProcessData(actionRequest);
		}

		#endregion

		#region Overrides Gui.Action.Handle.BaseStrategy

		protected override ActionResponse ProcessApplicationDescriptorHook(ActionRequest actionRequest, Control control, ApplicationDescriptor applicationDescriptor)
		{
			string userXml = applicationDescriptor.UserApplicationXmlFilePath;
			try
			{
				// File.Delete does not throw when the file is already absent, so clearing twice
				// still succeeds.
				File.Delete(userXml);
			}
			catch (Exception e)
			{
				MessageBox.Show(string.Format("The file '{0}' could not be deleted. Problem:\n\n{1}", userXml, e.Message), "Error Deleting File", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return ActionResponse.Failed;
			}

			return ActionResponse.Succeeded;
		}

		#endregion
	}
}
