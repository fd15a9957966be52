// Stand-in of the host framework (Cytera.Mesa.Gui.* and Cytera.Verde.Gui.*): actions, the window
// with its list, action buttons and status bar, and the strategies' base. See README.md.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Cytera.Mesa.Data.Store;
using Cytera.Mesa.Gui.Action.Handle;
using Cytera.Mesa.Gui.Controls;
using Cytera.Mesa.Gui.DataReference;

namespace Cytera.Mesa.Gui.Action.Handle
{
	public class ActionRequest
	{
		private Control _HandlerControl;

		public ActionRequest(Control handlerControl)
		{
			this._HandlerControl = handlerControl;
		}

		public Control HandlerControl => this._HandlerControl;
	}

	public class ActionResponse
	{
		public static readonly ActionResponse Succeeded = new ActionResponse();
		public static readonly ActionResponse Failed = new ActionResponse();
		public static readonly ActionResponse Aborted = new ActionResponse();

		public static bool IsSuccess(ActionResponse response)
		{
			return response == Succeeded;
		}
	}
}

namespace Cytera.Mesa.Gui.Controls
{
	public class BaseForm : Form
	{
		private Dictionary<string, Func<ActionRequest, ActionResponse>> _Actions = new Dictionary<string, Func<ActionRequest, ActionResponse>>();

		protected IDictionary<string, Func<ActionRequest, ActionResponse>> Actions => this._Actions;

		public virtual object[] SelectedData => new object[0];

		/// <summary>
		/// Runs the action registered under the key; Failed when there is none.
		/// </summary>
		public ActionResponse DispatchAction(string actionKey, Control control)
		{
			Func<ActionRequest, ActionResponse> action;
			if (!this._Actions.TryGetValue(actionKey, out action))
				return ActionResponse.Failed;

			return action(new ActionRequest(control));
		}
	}

	/// <summary>
	/// A row of action buttons, a list showing a data store and a status bar.
	/// </summary>
	public class WindowForm : BaseForm
	{
		#region Fields

		private FlowLayoutPanel _ActionPanel = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
		private ListView _ListView = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false };
		private FlowLayoutPanel _StatusBar = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
		private ICachingDataStore _DataStore;
		private ImageListDataDisplayStrategy _DisplayStrategy;

		#endregion

		#region Constructors

		public WindowForm()
		{
			this.Size = new System.Drawing.Size(700, 400);
			this.Controls.Add(this._ListView);
			this.Controls.Add(this._ActionPanel);
			this.Controls.Add(this._StatusBar);
		}

		#endregion

		#region Properties

		public override object[] SelectedData => this._ListView.SelectedItems.Cast<IDataDisplayItem>().Select(item => item.Data).ToArray();

		#endregion

		#region Public Methods

		public void AddAction(string key, string text, Func<ActionRequest, ActionResponse> action)
		{
			this.Actions[key] = action;
			Button button = new Button { Text = text, AutoSize = true };
			button.Click += delegate { this.DispatchAction(key, button); };
			this._ActionPanel.Controls.Add(button);
		}

		/// <summary>
		/// Lists the store's data, one column per property, and lists it again when it changes.
		/// </summary>
		public void ShowData(ICachingDataStore dataStore, ImageListDataDisplayStrategy displayStrategy)
		{
			this._DataStore = dataStore;
			this._DisplayStrategy = displayStrategy;
			this._ListView.SmallImageList = displayStrategy.ImageList;
			foreach (string propertyName in displayStrategy.PropertyNames)
				this._ListView.Columns.Add(propertyName, 160);

			dataStore.Changed += delegate { this.ReloadData(); };
			this.ReloadData();
		}

		public LabelControl AddStatusBarLabelControl(string name)
		{
			LabelControl labelControl = new LabelControl { Name = name, AutoSize = true };
			this._StatusBar.Controls.Add(labelControl);
			return labelControl;
		}

		public LabelControl GetStatusBarLabelControl(string name)
		{
			return this._StatusBar.Controls[name] as LabelControl;
		}

		#endregion

		#region Private Methods

		private void ReloadData()
		{
			this._ListView.Items.Clear();
			foreach (object data in this._DataStore.GetAll())
			{
				DataListViewItem item = new DataListViewItem(data);
				string[] texts = Array.ConvertAll(this._DisplayStrategy.PropertyNames, propertyName => this._DisplayStrategy.GetText(item, propertyName));
				item.Text = texts[0];
				for (int i = 1; i < texts.Length; i++)
					item.SubItems.Add(texts[i]);
				item.ImageIndex = this._DisplayStrategy.GetImageIndex(item);
				this._ListView.Items.Add(item);
			}
		}

		#endregion

		#region DataListViewItem

		private class DataListViewItem : ListViewItem, IDataDisplayItem
		{
			private object _Data;

			public DataListViewItem(object data)
			{
				this._Data = data;
			}

			public object Data => this._Data;
		}

		#endregion
	}

	public class LabelControl : Label
	{
	}
}

namespace Cytera.Mesa.Gui.DataReference
{
	public interface IDataDisplayItem
	{
		object Data { get; }
	}

	public class ImageListDataDisplayStrategy
	{
		#region Fields

		private string[] _PropertyNames;
		private ImageList _ImageList;
		private string _NullTextFormat;

		#endregion

		#region Constructors

		public ImageListDataDisplayStrategy(string[] propertyNames, ImageList imageList, string nullTextFormat)
		{
			this._PropertyNames = propertyNames;
			this._ImageList = imageList;
			this._NullTextFormat = nullTextFormat;
		}

		#endregion

		#region Properties

		public string[] PropertyNames => this._PropertyNames;

		public ImageList ImageList => this._ImageList;

		#endregion

		#region Public Methods

		public virtual int GetImageIndex(IDataDisplayItem dataDisplayItem)
		{
			return -1;
		}

		/// <summary>
		/// The text of the item's property; a null value is shown through the null text format.
		/// </summary>
		public string GetText(IDataDisplayItem dataDisplayItem, string propertyName)
		{
			object value = dataDisplayItem.Data.GetType().GetProperty(propertyName).GetValue(dataDisplayItem.Data, null);
			return value != null ? value.ToString() : string.Format(this._NullTextFormat, propertyName);
		}

		#endregion
	}
}

namespace Cytera.Verde.Gui.Action.Handle.Strategy
{
	public abstract class BaseStrategy
	{
		#region Abstract Methods

		public abstract ActionResponse Invoke(ActionRequest actionRequest);

		#endregion

		#region Protected Methods

		protected virtual Type GetProcessableDataType()
		{
			return typeof(object);
		}

		protected virtual ActionResponse ProcessDataHook(ActionRequest actionRequest, Control control, object data)
		{
			return ActionResponse.Failed;
		}

		/// <summary>
		/// Hands the form's selected data of the processable type to ProcessDataHook: only the first
		/// when singleItem, else each in turn until a response is not a success. Failed when none.
		/// </summary>
		protected ActionResponse ProcessData(ActionRequest actionRequest, bool singleItem = false)
		{
			Control control = actionRequest.HandlerControl;
			BaseForm form = this.GetBaseForm(control);
			object[] selectedData = form == null ? new object[0] : Array.FindAll(form.SelectedData, data => this.GetProcessableDataType().IsInstanceOfType(data));

			ActionResponse response = ActionResponse.Failed;
			foreach (object data in selectedData)
			{
				response = this.ProcessDataHook(actionRequest, control, data);
				if (singleItem || !ActionResponse.IsSuccess(response))
					break;
			}

			return response;
		}

		protected BaseForm GetBaseForm(Control control)
		{
			return control == null ? null : control.FindForm() as BaseForm;
		}

		/// <summary>
		/// Shows the data in a property grid; Succeeded on OK, Aborted on Cancel.
		/// </summary>
		protected ActionResponse CreateAndShowDataDialog(BaseForm form, object data)
		{
			using (Form dialog = new Form())
			{
				Button okButton = new Button { Text = "OK", DialogResult = DialogResult.OK };
				Button cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
				FlowLayoutPanel buttonPanel = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
				buttonPanel.Controls.Add(cancelButton);
				buttonPanel.Controls.Add(okButton);
				dialog.Controls.Add(new PropertyGrid { Dock = DockStyle.Fill, SelectedObject = data });
				dialog.Controls.Add(buttonPanel);
				dialog.AcceptButton = okButton;
				dialog.CancelButton = cancelButton;
				dialog.Text = form == null ? null : form.Text;
				dialog.Width = 500;
				dialog.StartPosition = FormStartPosition.CenterParent;

				return dialog.ShowDialog(form) == DialogResult.OK ? ActionResponse.Succeeded : ActionResponse.Aborted;
			}
		}

		protected ActionResponse DispatchAction(string actionKey, Control control)
		{
			return this.GetBaseForm(control).DispatchAction(actionKey, control);
		}

		#endregion
	}
}
