/*
 * Copies the selected application's update URL to the clipboard and fails when it is empty; the
 * launcher plugin's DefaultUpdateUrl picks such http: text back up from the clipboard.
 */
using System;
using System.Windows.Forms;

using Cytera.Mesa.Gui.Action.Handle;
using Cytera.Verde.Application;

namespace Cytera.ApplicationLauncherPlugin.Gui.Action.Handle.Strategy.Window
{
	public class CopyUrlStrategy : ProcessApplicationDescriptorStrategy
	{
		protected override ActionResponse ProcessApplicationDescriptorHook(ActionRequest actionRequest, Control control, ApplicationDescriptor applicationDescriptor)
		{
			string updateUrl = applicationDescriptor.UpdateUrl;
			if (String.IsNullOrEmpty(updateUrl))
				return ActionResponse.Failed;

			Clipboard.SetText(updateUrl);

			return ActionResponse.Succeeded;
		}
	}
}
