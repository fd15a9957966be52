/*
 * Base class for strategies that act on one selected ApplicationDescriptor. Invoke runs
 * ProcessData with true, and ApplicationDescriptor is declared as the processable type.
 * ProcessDataHook casts the data and forwards it to ProcessApplicationDescriptorHook, and null or
 * non-descriptor data gives Failed. Both overrides are sealed, so subclasses only implement the
 * descriptor hook.
 */
using Cytera.Mesa.Gui.Action.Handle;
using Cytera.Verde.Application;
using Cytera.Verde.Gui.Action.Handle.Strategy;
using System;
using System.Windows.Forms;

namespace Cytera.ApplicationLauncherPlugin.Gui.Action.Handle.Strategy.Window
{
	public abstract class ProcessApplicationDescriptorStrategy : BaseStrategy
	{
		#region Public Methods

		public override ActionResponse Invoke(ActionRequest actionRequest)
		{
			return ProcessData(actionRequest, true);
		}

		#endregion

		#region Implementation of BaseStrategy

		protected sealed override Type GetProcessableDataType()
		{
			return typeof(ApplicationDescriptor);
		}

		protected sealed override ActionResponse ProcessDataHook(ActionRequest actionRequest, Control control, object data)
		{
			ApplicationDescriptor applicationDescriptor = data as ApplicationDescriptor;
			if (applicationDescriptor == null)
			{
				return ActionResponse.Failed;
			}

			return ProcessApplicationDescriptorHook(actionRequest, control, applicationDescriptor);
		}

		#endregion

		#region Abstract Methods

		protected abstract ActionResponse ProcessApplicationDescriptorHook(ActionRequest actionRequest, Control control, ApplicationDescriptor applicationDescriptor);

		#endregion
	}
}
