/*
 * Builds and starts the launcher. Join creates the host from the command line and from a
 * descriptor given as inline XML. It registers a data store for ApplicationDescriptor and the
 * launcher plug-in, each produced by a configurator that reads one shared configuration store. It
 * then builds a window that lists that data store and has one button per action. Main reaches the
 * host through Application.Instance rather than through Join's local variable, so Join has to run
 * first; the tests call Join alone to get the same wiring without a message loop.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using Cytera.ApplicationLauncherPlugin.Application;
using Cytera.ApplicationLauncherPlugin.Data.Store;
using Cytera.ApplicationLauncherPlugin.Gui.Action.Handle.Strategy.Window;
using Cytera.ApplicationLauncherPlugin.Gui.DataReference;
using Cytera.Mesa.Data.Store;
using Cytera.Mesa.Gui.Action.Handle;
using Cytera.Mesa.Gui.Controls;
using Cytera.Verde.Application;
using Cytera.Verde.ConfigurationStore;

namespace ApplicationLauncher
{
	/// <summary>
	/// The host's start: joins the application store, the plug-in and the launcher window, and runs them.
	/// </summary>
	public static class Program
	{
		/// <summary>
		/// Windows Forms and the clipboard used by Copy URL need a single-threaded apartment.
		/// </summary>
		[STAThread]
		public static void Main(string[] args)
		{
			WindowForm window = Join(args);
			Cytera.Verde.Application.Application.Instance.Run(window);
		}

		/// <summary>
		/// Creates the host from the command line with the store and the plug-in, and builds its window.
		/// </summary>
		public static WindowForm Join(string[] args)
		{
			Cytera.Verde.Application.Application application = new Cytera.Verde.Application.Application(args, ApplicationDescriptor.Create("<ApplicationDescriptor><Name>ApplicationLauncher</Name></ApplicationDescriptor>"));
			Dictionary<string, string> values = new Dictionary<string, string>();
			// Both configurators below read this one store; its DataType entry holds an
			// assembly-qualified name, so the type can be resolved from text.
			values["DataType"] = typeof(ApplicationDescriptor).AssemblyQualifiedName;
			RichConfigurationStore store = new RichConfigurationStore(values);
			application.AddDataStore(typeof(ApplicationDescriptor), (IDataStore)new ApplicationDescriptorDataStoreConfigurator().Load(store, new Cytera.Mesa.Context.Context(), 1));
			application.AddPlugin((ApplicationPlugin)new ApplicationLauncherPluginConfigurator().Load(store, new Cytera.Mesa.Context.Context(), 1));

			WindowForm window = new WindowForm();
			window.Text = "Application Launcher";
			// The order of the images fixes their indexes, 0 for green and 1 for red; the tests
			// expect 0 for a reachable update address and 1 for an unreachable one.
			ImageList imageList = new ImageList();
			imageList.Images.Add(CreatePlaceholderImage(Color.Green));
			imageList.Images.Add(CreatePlaceholderImage(Color.Red));
			window.ShowData(application.GetDataStore(typeof(ApplicationDescriptor)), new ApplicationDisplayStrategy(new string[] { "DisplayName", "Version", "RemoteVersion", "UpdateUrl" }, imageList, "({0} unknown)"));
			window.AddAction("NewApplication", "New Application", new NewApplicationStrategy().Invoke);
			window.AddAction("Launch", "Launch", new LaunchStrategy().Invoke);
			window.AddAction("CopyUrl", "Copy URL", new CopyUrlStrategy().Invoke);
			window.AddAction("OpenLogFile", "Open Log File", new OpenLogFileStrategy().Invoke);
			window.AddAction("ClearPreferences", "Clear Preferences", new ClearPreferencesStrategy().Invoke);
			// Closing the main window ends the message loop that Main starts through the host's
			// Run.
			window.AddAction("Exit", "Exit", delegate { window.Close(); return ActionResponse.Succeeded; });
			window.AddStatusBarLabelControl("VersionStatusLabelControl");

			return window;
		}

		/// <summary>
		/// A plain 16x16 image of one colour: green marks an online application, red an offline one.
		/// </summary>
		private static Image CreatePlaceholderImage(Color color)
		{
			Bitmap image = new Bitmap(16, 16);
			using (Graphics graphics = Graphics.FromImage(image))
				graphics.Clear(color);

			return image;
		}
	}
}
