// Stand-in of the host framework (Cytera.Verde.Application): the host, its plug-ins and their
// configurator. See README.md.
using System;
using System.Collections.Generic;
using Cytera.Mesa.Data.Store;
using Cytera.Mesa.Gui.Controls;
using Cytera.Verde.ConfigurationStore;

namespace Cytera.Verde.Application
{
	public class Application
	{
		#region Fields

		private static Application _Instance;

		private string[] _Args;
		private ApplicationDescriptor _Descriptor;
		private WindowForm _InitialWindow;
		private List<ApplicationPlugin> _Plugins = new List<ApplicationPlugin>();
		private Dictionary<Type, ICachingDataStore> _DataStores = new Dictionary<Type, ICachingDataStore>();

		#endregion

		#region Constructors

		public Application(string[] args, ApplicationDescriptor descriptor)
		{
			this._Args = args;
			this._Descriptor = descriptor;
			_Instance = this;
		}

		#endregion

		#region Properties

		public static Application Instance
		{
			get
			{
				return _Instance;
			}
		}

		public string[] Args
		{
			get
			{
				return this._Args;
			}
		}

		public ApplicationDescriptor Descriptor
		{
			get
			{
				return this._Descriptor;
			}
		}

		public WindowForm InitialWindow
		{
			get
			{
				return this._InitialWindow;
			}
		}

		#endregion

		#region Events

		public event EventHandler AfterShowInitialWindow;

		#endregion

		#region Public Methods

		public ApplicationPlugin GetPlugin(Type type)
		{
			return this._Plugins.Find(plugin => type.IsInstanceOfType(plugin));
		}

		public ICachingDataStore GetDataStore(Type dataType)
		{
			ICachingDataStore dataStore;
			this._DataStores.TryGetValue(dataType, out dataStore);
			return dataStore;
		}

		public void AddDataStore(Type dataType, IDataStore dataStore)
		{
			this._DataStores[dataType] = new CachingDataStore(dataStore);
		}

		public void AddPlugin(ApplicationPlugin plugin)
		{
			this._Plugins.Add(plugin);
		}

		/// <summary>
		/// Inits the plug-ins, shows the window and runs its message loop, then uninits them. A
		/// plug-in that aborts in Init keeps the window from showing.
		/// </summary>
		public void Run(WindowForm window)
		{
			try
			{
				foreach (ApplicationPlugin plugin in this._Plugins)
					plugin.Init();
			}
			catch (ApplicationAbortException)
			{
				return;
			}

			this._InitialWindow = window;
			window.Shown += delegate
			{
				if (this.AfterShowInitialWindow != null)
					this.AfterShowInitialWindow(this, EventArgs.Empty);
			};
			System.Windows.Forms.Application.Run(window);

			foreach (ApplicationPlugin plugin in this._Plugins)
				plugin.Uninit();
		}

		#endregion
	}

	public abstract class ApplicationPlugin
	{
		protected ApplicationPlugin(ApplicationPluginContext context)
		{
		}

		public abstract void Init();

		public abstract void Uninit();
	}

	public class ApplicationPluginContext
	{
	}

	public abstract class ApplicationPluginConfigurator : Configurator
	{
		public override object Load(RichConfigurationStore store, Cytera.Mesa.Context.Context context, int configuratorVersion)
		{
			return this.LoadApplicationPlugin(store, context, new ApplicationPluginContext());
		}

		protected abstract ApplicationPlugin LoadApplicationPlugin(RichConfigurationStore store, Cytera.Mesa.Context.Context context, ApplicationPluginContext applicationPluginContext);
	}

	public class ApplicationAbortException : Exception
	{
		public ApplicationAbortException(string message)
			: base(message)
		{
		}
	}
}
