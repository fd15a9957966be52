/*
 * Builds a new ApplicationDescriptorDataStore on each Load, reading the data type it serves from
 * the configuration value at the DataType path; the context and configurator version are ignored.
 */
using Cytera.Mesa.Context;
using Cytera.Mesa.Data.Store;
using Cytera.Mesa.Util;
using Cytera.Verde.ConfigurationStore;

namespace Cytera.ApplicationLauncherPlugin.Data.Store
{
	public class ApplicationDescriptorDataStoreConfigurator : Configurator
	{
		private const string DataTypePath = "DataType";

		#region Public Methods

		public override object Load(RichConfigurationStore store, Context context, int configuratorVersion)
		{
            return new ApplicationDescriptorDataStore(store.GetValueAsType(DataTypePath));
		}
		#endregion
	}
}
