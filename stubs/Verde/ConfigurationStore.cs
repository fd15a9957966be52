// Stand-in of the host framework (Cytera.Verde.ConfigurationStore): values by path and the
// configurators that read them. See README.md.
using System;
using System.Collections.Generic;

namespace Cytera.Verde.ConfigurationStore
{
	public class RichConfigurationStore
	{
		#region Fields

		private IDictionary<string, string> _Values;

		#endregion

		#region Constructors

		public RichConfigurationStore(IDictionary<string, string> values)
		{
			this._Values = values;
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Loads the type that the value names by its assembly-qualified name.
		/// </summary>
		public Type GetValueAsType(string path)
		{
			return Type.GetType(this._Values[path], true);
		}

		#endregion
	}

	public abstract class Configurator
	{
		public abstract object Load(RichConfigurationStore store, Cytera.Mesa.Context.Context context, int configuratorVersion);
	}
}
