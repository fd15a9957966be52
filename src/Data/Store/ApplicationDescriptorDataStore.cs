/*
 * Keeps application descriptors in an in-memory dictionary keyed by update URL. The dictionary is
 * filled from disk on the first read and from remote XML on create. The first Get or GetAll scans
 * the user applications directory once and pairs each folder with a shared folder through the text
 * after its first underscore. It then loads that shared folder's ApplicationDescriptor.xml.
 * Create, Get, GetAll, Save and Delete do work; the other operations throw NotSupportedException.
 */
using Cytera.Mesa.Data.Store;
using Cytera.Mesa.Io;
using Cytera.Mesa.Util;
using Cytera.Verde.Application;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Cytera.ApplicationLauncherPlugin.Data.Store
{
	public class ApplicationDescriptorDataStore : AbstractDataStore
	{
		#region Fields

		/// <summary>
		/// Every insert uses the descriptor's update URL string as the key.
		/// </summary>
		private IDictionary<object, ApplicationDescriptor> _Database;
		/// <summary>
		/// Set once the disk scan has run and never reset, so later changes on disk reach this
		/// instance only through Create.
		/// </summary>
		private bool _GotAllFromDisk;

		#endregion

		#region Constructors

		public ApplicationDescriptorDataStore(Type dataType) : base(dataType)
		{
			_Database = new Dictionary<object, ApplicationDescriptor>();
			_GotAllFromDisk = false;
		}

		#endregion

		#region Public Methods

		public override bool SupportsCreate => false;

		public override bool SupportsCreateWithArguments => true;

		public override bool SupportsGetByName => false;

		public override bool SupportsGetMany => false;

		public override bool SupportsGetAll => true;

		public override bool SupportsOpenDataStream => false;

		public override bool SupportsIdentify => false;

		public override object Create()
		{
			throw new NotSupportedException();
		}

        /// <summary>
        /// The first argument is the update URL; a null or empty array, or a non-string first
        /// element, gives null. Exceptions from fetching, parsing or writing propagate to the
        /// caller, and an existing entry for the same URL is overwritten.
        /// </summary>
        public override object Create(object[] arguments)
		{
			if (arguments == null || arguments.Length == 0)
			{
				return null;
			}

			string updateUrl = arguments[0] as string;
			if (updateUrl == null)
			{
				return null;
			}

			string xml = ApplicationDescriptor.FetchRemoteApplicationDescriptorXml(updateUrl);
			ApplicationDescriptor applicationDescriptor = ApplicationDescriptor.Create(xml, updateUrl);
			applicationDescriptor.WriteLocalXml(xml);
			if (!Directory.Exists(applicationDescriptor.UserDirectoryPath))
			{
				Directory.CreateDirectory(applicationDescriptor.UserDirectoryPath);
			}

			_Database[updateUrl] = applicationDescriptor;

			return applicationDescriptor;
		}

		/// <summary>
		/// Runs the one-time disk scan before the lookup, so folders on disk are found even if
		/// GetAll was never called; a non-string or unknown id gives null.
		/// </summary>
		public override object Get(object id)
		{
			if (!_GotAllFromDisk)
			{
				GetAll();
			}

			string updateUrl = id as string;
			if (updateUrl == null)
			{
				return null;
			}

			if (!_Database.ContainsKey(updateUrl))
			{
				return null;
			}

			return _Database[updateUrl];
		}

		public override object GetByName(string name)
		{
			throw new NotSupportedException();
		}

		public override object[] GetMany(IEnumerable ids)
		{
			throw new NotSupportedException();
		}

		public override object[] GetAll()
		{
			if (!_GotAllFromDisk)
			{
				string baseDirectoryPath = ApplicationDescriptor.UserApplicationsDirectoryPath;
				DirectoryInfo dirInfoBase = new DirectoryInfo(baseDirectoryPath);
				string pluginName = Verde.Application.Application.Instance.Descriptor.Name;
				if (dirInfoBase.Exists)
				{
					DirectoryInfo[] userApplicationDirectories = dirInfoBase.GetDirectories("*", SearchOption.TopDirectoryOnly);
					foreach (DirectoryInfo userDirInfo in userApplicationDirectories)
					{
						string userApplicationsDirName = userDirInfo.Name;

						//Skip over the directory for this plugin
						if (pluginName.Equals(userApplicationsDirName))
						{
							continue;
						}

						//If we got here, we can assume this directory is for an application that was created via the Launcher Plugin GUI
						string updateUrlSuffix = userApplicationsDirName.Substring(userApplicationsDirName.IndexOf("_") + 1);
						DirectoryInfo dirInfoApplicationsBase = new DirectoryInfo(ApplicationDescriptor.SharedApplicationsDirectoryPath);
						// The suffix is the user folder's name after its first underscore, e.g.
						// "App_1" gives "1"; a name without an underscore is used whole, since
						// IndexOf returns -1 and -1 + 1 is 0.
						DirectoryInfo[] sharedApplicationsDirectories = FileUtils.FindSubDirectoriesWithSuffix(dirInfoApplicationsBase, updateUrlSuffix);
						string sharedApplicationDirectory = null;
						// A shared folder whose name equals the user folder's name wins; otherwise
						// the first match is used. User folders with no match, or with no
						// ApplicationDescriptor.xml in the chosen folder, are skipped.
						if (sharedApplicationsDirectories != null && sharedApplicationsDirectories.Length > 0)
						{
							sharedApplicationDirectory = sharedApplicationsDirectories[0].FullName;
							foreach (DirectoryInfo di in sharedApplicationsDirectories)
							{
								if (userApplicationsDirName == di.Name)
								{
									sharedApplicationDirectory = di.FullName;
									break;
								}
							}

							string applicationDescriptorXmlFilePath = sharedApplicationDirectory + Path.DirectorySeparatorChar + "ApplicationDescriptor.xml";
							if (File.Exists(applicationDescriptorXmlFilePath))
							{
								ApplicationDescriptor applicationDescriptor = ApplicationDescriptor.Create(applicationDescriptorXmlFilePath);
								// Entries are keyed by the URL inside the XML, so two folders with
								// the same URL leave only the later one.
								_Database[applicationDescriptor.UpdateUrl] = applicationDescriptor;
							}
						}
					} //End of foreach (DirectoryInfo userDirInfo...
				}

				// Set even when the base directory is absent, so the scan is tried only once.
				_GotAllFromDisk = true;
			}

			// The result is a new array, so callers changing it do not alter the cache.
			ApplicationDescriptor[] applicationDescriptors = new ApplicationDescriptor[_Database.Values.Count];
			_Database.Values.CopyTo(applicationDescriptors, 0);

			return applicationDescriptors;
		}

		public override IObjectStream OpenDataStream(object objectStreamDescriptor, object sortField, object sortOrder)
		{
			throw new NotSupportedException();
		}

		//Updates and creates, currently
		public override object Save(object data)
		{
			ApplicationDescriptor applicationDescriptor = data as ApplicationDescriptor;
			if (applicationDescriptor == null)
			{
				return null;
			}

			string updateUrl = applicationDescriptor.UpdateUrl;
			if (updateUrl == null)
			{
				return null;
			}

			// The cache holds and returns the object from Clone, not the caller's instance; unlike
			// Create, nothing is written to disk.
			ApplicationDescriptor myApplicationDescriptor = (ApplicationDescriptor)applicationDescriptor.Clone();
			_Database[updateUrl] = myApplicationDescriptor;

			return myApplicationDescriptor;
		}

		/// <summary>
		/// Removes the user directory recursively, then the entry; non-string or uncached ids are
		/// ignored. The disk scan is not triggered here, so only entries already loaded can be
		/// deleted.
		/// </summary>
		public override void Delete(object id)
		{
			string updateUrl = id as string;
			if (updateUrl == null)
			{
				return;
			}

			if (!_Database.ContainsKey(updateUrl))
			{
				return;
			}

			ApplicationDescriptor applicationDescriptor = _Database[updateUrl];
			if (Directory.Exists(applicationDescriptor.UserDirectoryPath))
			{
				Directory.Delete(applicationDescriptor.UserDirectoryPath, true);
			}

			_Database.Remove(updateUrl);
		}

		public override object Identify(object data)
		{
			throw new NotSupportedException();
		}

		#endregion
	}
}
