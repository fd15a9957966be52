/*
 * Picks list images for application descriptors: index 0 when the descriptor's update URL is
 * online and 1 when it is not. A null item or non-descriptor data gives -1.
 */
using Cytera.Mesa.Gui.DataReference;
using Cytera.Verde.Application;
using System.Windows.Forms;

namespace Cytera.ApplicationLauncherPlugin.Gui.DataReference
{
	public class ApplicationDisplayStrategy : ImageListDataDisplayStrategy
	{
		public ApplicationDisplayStrategy(string[] propertyNames, ImageList imageList, string nullTextFormat)
			: base(propertyNames, imageList, nullTextFormat)
		{
		}

		public override int GetImageIndex(IDataDisplayItem dataDisplayItem)
		{
			if (dataDisplayItem == null)
			{
				return -1;
			}

			ApplicationDescriptor applicationDescriptor = dataDisplayItem.Data as ApplicationDescriptor;
			if (applicationDescriptor == null)
			{
				return -1;
			}

			if (!applicationDescriptor.IsUpdateUrlOnline)
			{
				return 1;
			}

			return 0;
		}
	}
}
