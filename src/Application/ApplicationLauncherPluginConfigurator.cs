/*
 * Creates the launcher plugin from the plugin context handed in by the base configurator, without
 * reading the configuration store or the general context.
 */
using Cytera.Mesa.Context;
using Cytera.Verde.Application;
using Cytera.Verde.ConfigurationStore;

namespace Cytera.ApplicationLauncherPlugin.Application
{
	public class ApplicationLauncherPluginConfigurator : ApplicationPluginConfigurator
	{
        protected override ApplicationPlugin LoadApplicationPlugin(RichConfigurationStore store, Context context, ApplicationPluginContext applicationPluginContext)
        {
            return new ApplicationLauncherPlugin(applicationPluginContext);
        }
    }
}
