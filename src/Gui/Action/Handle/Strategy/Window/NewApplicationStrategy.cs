/*
 * Asks the user for an update URL, creates an application descriptor from it through the
 * ApplicationDescriptor data store, then saves it. The dialog is prefilled with the plugin's
 * FailedUpdateUrl when one is remembered, otherwise with its DefaultUpdateUrl. After every create
 * attempt the plugin's FailedUpdateUrl is overwritten: cleared on success and set to the entered
 * URL on failure, so the user can correct it next time.
 */
using Cytera.ApplicationLauncherPlugin.Application;
using Cytera.Mesa.Context;
using Cytera.Mesa.Data.Store;
using Cytera.Mesa.Gui.Action.Handle;
using Cytera.Verde.Application;
using Cytera.Verde.Gui.Action.Handle.Strategy;
using System;
using System.Windows.Forms;
using Cytera.Mesa.Gui.Controls;

namespace Cytera.ApplicationLauncherPlugin.Gui.Action.Handle.Strategy.Window
{
	public class NewApplicationStrategy : BaseStrategy
	{
		#region Public Methods

		public override ActionResponse Invoke(ActionRequest actionRequest)
		{
			NewApplicationData newApplicationData = new NewApplicationData();
			string failedUpdateUrl = Application.ApplicationLauncherPlugin.Instance.FailedUpdateUrl;
			string defaultUpdateUrl = Application.ApplicationLauncherPlugin.Instance.DefaultUpdateUrl;
			newApplicationData.UpdateUrl = failedUpdateUrl != null ? failedUpdateUrl : defaultUpdateUrl;

			Control control = actionRequest.HandlerControl;
			BaseForm form = GetBaseForm(control);
			// The dialog edits newApplicationData; any non-success response returns before
			// anything is created.
			ActionResponse response = CreateAndShowDataDialog(form, newApplicationData);
			if (!ActionResponse.IsSuccess(response))
			{
				return response;
			}

			System.Windows.Forms.Application.DoEvents(); //Let the form close before going any further

			string updateUrl = newApplicationData.UpdateUrl;
			// Reset here so the finally block clears the remembered URL unless the catch sets it
			// again.
			failedUpdateUrl = null;

			IDataStore dataStore = Verde.Application.Application.Instance.GetDataStore(typeof(ApplicationDescriptor));
			
			//ApplicationDescriptor Create saves both the xml file and creates a folder for the user necessities
			ApplicationDescriptor launcherApplicationDescriptor = null;
			Cursor previousCursor = Cursor.Current;
			try
			{
				// The wait cursor covers the remote fetch done by Create, and finally restores the
				// previous cursor even on failure.
				Cursor.Current = Cursors.WaitCursor;
				launcherApplicationDescriptor = (ApplicationDescriptor)dataStore.Create(new object[] { updateUrl });
			}
			catch (Exception e)
			{
				string message = string.Format("Error creating application:\n{0}", e.Message);
				MessageBox.Show(form, message, form.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				Console.WriteLine(e);
				failedUpdateUrl = updateUrl;
				return ActionResponse.Failed;
			}
			finally
			{
				Cursor.Current = previousCursor;
				Application.ApplicationLauncherPlugin.Instance.FailedUpdateUrl = failedUpdateUrl;
			}

			// Save runs outside the try, so its exceptions reach the caller instead of the error
			// dialog.
			dataStore.Save(launcherApplicationDescriptor);

			return ActionResponse.Succeeded;
		}

		#endregion

		#region NewApplicationData

		/// <summary>
		/// Holds the value the dialog edits; only UpdateUrl is read back.
		/// </summary>
		public class NewApplicationData
		{
			#region Public Properties

			private string _UpdateUrl;

			public string UpdateUrl
			{
				get
				{
					return _UpdateUrl;
				}
				set
				{
					_UpdateUrl = value;
				}
			}

			#endregion
		}

		#endregion
	}
}
