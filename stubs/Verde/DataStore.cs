// Stand-in of the host framework (Cytera.Mesa.Data.Store): the data store types that the plug-in
// implements and calls. See README.md.
using System;
using System.Collections;
using Cytera.Mesa.Io;

namespace Cytera.Mesa.Data.Store
{
	public interface IDataStore
	{
		object Create(object[] arguments);
		object Get(object id);
		object[] GetAll();
		object Save(object data);
		void Delete(object id);
	}

	public interface ICachingDataStore : IDataStore
	{
		event EventHandler Changed;
	}

	public abstract class AbstractDataStore : IDataStore
	{
		#region Fields

		private Type _DataType;

		#endregion

		#region Constructors

		protected AbstractDataStore(Type dataType)
		{
			this._DataType = dataType;
		}

		#endregion

		#region Properties

		public Type DataType
		{
			get
			{
				return this._DataType;
			}
		}

		public abstract bool SupportsCreate { get; }
		public abstract bool SupportsCreateWithArguments { get; }
		public abstract bool SupportsGetByName { get; }
		public abstract bool SupportsGetMany { get; }
		public abstract bool SupportsGetAll { get; }
		public abstract bool SupportsOpenDataStream { get; }
		public abstract bool SupportsIdentify { get; }

		#endregion

		#region Abstract Methods

		public abstract object Create();
		public abstract object Create(object[] arguments);
		public abstract object Get(object id);
		public abstract object GetByName(string name);
		public abstract object[] GetMany(IEnumerable ids);
		public abstract object[] GetAll();
		public abstract IObjectStream OpenDataStream(object objectStreamDescriptor, object sortField, object sortOrder);
		public abstract object Save(object data);
		public abstract void Delete(object id);
		public abstract object Identify(object data);

		#endregion
	}

	/// <summary>
	/// Passes each call on to the store that a configurator built, and raises Changed after
	/// Create, Save and Delete.
	/// </summary>
	public class CachingDataStore : ICachingDataStore
	{
		#region Fields

		private IDataStore _DataStore;

		#endregion

		#region Constructors

		public CachingDataStore(IDataStore dataStore)
		{
			this._DataStore = dataStore;
		}

		#endregion

		#region Events

		public event EventHandler Changed;

		#endregion

		#region Public Methods

		public object Create(object[] arguments)
		{
			return this.OnChanged(this._DataStore.Create(arguments));
		}

		public object Get(object id)
		{
			return this._DataStore.Get(id);
		}

		public object[] GetAll()
		{
			return this._DataStore.GetAll();
		}

		public object Save(object data)
		{
			return this.OnChanged(this._DataStore.Save(data));
		}

		public void Delete(object id)
		{
			this._DataStore.Delete(id);
			this.OnChanged(null);
		}

		#endregion

		#region Private Methods

		private object OnChanged(object result)
		{
			if (this.Changed != null)
				this.Changed(this, EventArgs.Empty);

			return result;
		}

		#endregion
	}
}
