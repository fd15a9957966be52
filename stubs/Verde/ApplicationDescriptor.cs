// Stand-in of the host framework (Cytera.Verde.Application): an application's descriptor, read
// from and written to ApplicationDescriptor.xml, and its folders. See README.md.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Cytera.Verde.Application
{
	public class ApplicationDescriptor : ICloneable
	{
		#region Constants

		private const string ApplicationDescriptorFileName = "ApplicationDescriptor.xml";
		private const int DefaultFetchTimeout = 100000;

		#endregion

		#region Fields

		private string _Name;
		private string _DisplayName;
		private Version _Version;
		private Version _RemoteVersion;
		private bool _IsUpdateUrlOnline;
		private string _UpdateUrl;
		private string _Executable;
		private FileDescriptor[] _FileDescriptors;
		private FileDescriptor _LauncherInstallerDescriptor;

		#endregion

		#region Constructors

		private ApplicationDescriptor(XElement root, string updateUrl)
		{
			this._Name = (string)root.Element("Name");
			this._DisplayName = (string)root.Element("DisplayName");
			this._Version = ParseVersion((string)root.Element("Version"));
			this._UpdateUrl = updateUrl ?? (string)root.Element("UpdateUrl");
			this._Executable = (string)root.Element("Executable");
			this._FileDescriptors = root.Elements("File").Select(element => new FileDescriptor(element, this._UpdateUrl)).ToArray();
			this._LauncherInstallerDescriptor = new FileDescriptor(root.Element("LauncherInstaller") ?? new XElement("LauncherInstaller"), this._UpdateUrl);
		}

		#endregion

		#region Static Methods

		/// <summary>
		/// Reads XML text, or else the file that it names; null when it cannot be read or parsed.
		/// </summary>
		public static ApplicationDescriptor Create(string xmlOrPath)
		{
			try
			{
				return Create(xmlOrPath.Trim().StartsWith("<") ? xmlOrPath : File.ReadAllText(xmlOrPath), null);
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Parses the XML; the given update address wins over the one that it holds.
		/// </summary>
		public static ApplicationDescriptor Create(string xml, string updateUrl)
		{
			return new ApplicationDescriptor(XElement.Parse(xml), updateUrl);
		}

		public static string FetchRemoteApplicationDescriptorXml(string updateUrl)
		{
			return FetchRemoteApplicationDescriptorXml(updateUrl, DefaultFetchTimeout);
		}

		public static string FetchRemoteApplicationDescriptorXml(string updateUrl, int timeout)
		{
			WebRequest request = WebRequest.Create(updateUrl.TrimEnd('/') + "/" + ApplicationDescriptorFileName);
			request.Timeout = timeout;
			using (WebResponse response = request.GetResponse())
			using (StreamReader reader = new StreamReader(response.GetResponseStream()))
			{
				return reader.ReadToEnd();
			}
		}

		private static Version ParseVersion(string version)
		{
			return version == null ? null : new Version(version);
		}

		#endregion

		#region Folders

		public static string UserApplicationsDirectoryPath => ApplicationsDirectoryPath(Environment.SpecialFolder.ApplicationData);

		public static string SharedApplicationsDirectoryPath => ApplicationsDirectoryPath(Environment.SpecialFolder.LocalApplicationData);

		private static string ApplicationsDirectoryPath(Environment.SpecialFolder folder)
		{
			return Path.Combine(Environment.GetFolderPath(folder), "Verde", "Applications") + Path.DirectorySeparatorChar;
		}

		public string DirectoryName => this._Name + "_" + Regex.Replace(this._UpdateUrl, "[^A-Za-z0-9]+", "_");

		public string UserDirectoryPath => UserApplicationsDirectoryPath + this.DirectoryName + Path.DirectorySeparatorChar;

		public string SharedDirectoryPath => SharedApplicationsDirectoryPath + this.DirectoryName + Path.DirectorySeparatorChar;

		public string SharedApplicationDescriptorXmlFilePath => this.SharedDirectoryPath + ApplicationDescriptorFileName;

		public string ApplicationExecutableFileName => this.SharedDirectoryPath + this._Executable;

		public string UserApplicationXmlFilePath => this.UserDirectoryPath + "Application.xml";

		public string LogFilePath => this.UserDirectoryPath + this._Name + ".log";

		#endregion

		#region Properties

		public string Name => this._Name;

		public string DisplayName
		{
			get
			{
				return this._DisplayName;
			}
			set
			{
				this._DisplayName = value;
			}
		}

		public Version Version => this._Version;

		public Version RemoteVersion
		{
			get
			{
				return this._RemoteVersion;
			}
			set
			{
				this._RemoteVersion = value;
			}
		}

		public bool IsUpdateUrlOnline
		{
			get
			{
				return this._IsUpdateUrlOnline;
			}
			set
			{
				this._IsUpdateUrlOnline = value;
			}
		}

		public string UpdateUrl => this._UpdateUrl;

		public FileDescriptor[] FileDescriptors => this._FileDescriptors;

		public FileDescriptor LauncherInstallerDescriptor => this._LauncherInstallerDescriptor;

		#endregion

		#region Public Methods

		/// <summary>
		/// Writes the XML to the shared folder, with its UpdateUrl set to this descriptor's address.
		/// </summary>
		public void WriteLocalXml(string xml)
		{
			XElement root = XElement.Parse(xml);
			root.SetElementValue("UpdateUrl", this._UpdateUrl);
			Directory.CreateDirectory(this.SharedDirectoryPath);
			root.Save(this.SharedApplicationDescriptorXmlFilePath);
		}

		public object Clone()
		{
			return this.MemberwiseClone();
		}

		#endregion

		#region FileDescriptor

		public class FileDescriptor
		{
			#region Fields

			private string _Name;
			private Version _Version;
			private string _Size;
			private string _Hash;
			private string _UpdateUrl;

			#endregion

			#region Constructors

			internal FileDescriptor(XElement element, string applicationUpdateUrl)
			{
				this._Name = (string)element.Attribute("Name");
				this._Version = ParseVersion((string)element.Attribute("Version"));
				this._Size = (string)element.Attribute("Size");
				this._Hash = (string)element.Attribute("Hash");
				this._UpdateUrl = (string)element.Attribute("UpdateUrl");
				if (this._UpdateUrl != null && applicationUpdateUrl != null)
					this._UpdateUrl = new Uri(new Uri(applicationUpdateUrl.TrimEnd('/') + "/"), this._UpdateUrl).AbsoluteUri;
			}

			#endregion

			#region Properties

			public string Name => this._Name;

			public Version Version => this._Version;

			public string Size => this._Size;

			public string Hash => this._Hash;

			public string UpdateUrl => this._UpdateUrl;

			#endregion
		}

		#endregion
	}
}
