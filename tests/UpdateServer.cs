using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.CSharp;
using Xunit;

namespace ApplicationLauncher.Tests
{
	/// <summary>
	/// The tests' update server: an HttpListener on 127.0.0.1 serving what a test puts in it (404
	/// for anything else) and recording each path asked for.
	/// </summary>
	internal sealed class UpdateServer : IDisposable
	{
		#region Fields

		private static readonly Lazy<byte[]> _Executable = new Lazy<byte[]>(CompileExecutable);

		private HttpListener _Listener = new HttpListener();
		private Dictionary<string, byte[]> _Files = new Dictionary<string, byte[]>();
		private List<string> _Requests = new List<string>();
		private string _BaseUrl;

		#endregion

		#region Constructors

		public UpdateServer()
		{
			TcpListener portFinder = new TcpListener(IPAddress.Loopback, 0);
			portFinder.Start();
			this._BaseUrl = "http://127.0.0.1:" + ((IPEndPoint)portFinder.LocalEndpoint).Port + "/";
			portFinder.Stop();
			this._Listener.Prefixes.Add(this._BaseUrl);
			this._Listener.Start();
			new Thread(this.Serve) { IsBackground = true }.Start();
		}

		#endregion

		#region Properties

		/// <summary>
		/// A path served in small blocks with pauses, so that a download of it can be cancelled.
		/// </summary>
		public string SlowPath { get; set; }

		public string[] Requests
		{
			get
			{
				lock (this._Requests)
					return this._Requests.ToArray();
			}
		}

		#endregion

		#region Public Methods

		public void Put(string path, byte[] content)
		{
			lock (this._Files)
				this._Files[path] = content;
		}

		/// <summary>
		/// Serves the application Editor under the path: Editor.exe (which writes the file "started"
		/// into its working folder), the given files and a descriptor naming them with their sizes
		/// and hashes. Returns its update address.
		/// </summary>
		public string ServeApplication(string path, string version, IDictionary<string, byte[]> files)
		{
			StringBuilder xml = new StringBuilder("<ApplicationDescriptor><Name>Editor</Name><DisplayName>Content Editor</DisplayName>");
			xml.Append("<Version>" + version + "</Version><Executable>Editor.exe</Executable>");
			// Not newer than the plug-in: a newer installer would end the process.
			xml.Append("<LauncherInstaller Name=\"LauncherSetup.exe\" Version=\"1.0.0.0\" UpdateUrl=\"LauncherSetup.exe\" />");
			using (SHA1 sha1 = SHA1.Create())
			{
				foreach (KeyValuePair<string, byte[]> file in new Dictionary<string, byte[]> { { "Editor.exe", _Executable.Value } }.Concat(files))
				{
					string hash = BitConverter.ToString(sha1.ComputeHash(file.Value)).Replace("-", "").ToLowerInvariant();
					xml.AppendFormat("<File Name=\"{0}\" Version=\"{1}\" Size=\"{2}\" Hash=\"{3}\" UpdateUrl=\"{0}\" />", file.Key, version, file.Value.Length, hash);
					this.Put("/" + path + "/" + file.Key, file.Value);
				}
			}
			this.Put("/" + path + "/ApplicationDescriptor.xml", Encoding.UTF8.GetBytes(xml + "</ApplicationDescriptor>"));

			return this._BaseUrl + path;
		}

		public void Dispose()
		{
			this._Listener.Close();
		}

		#endregion

		#region Private Methods

		private void Serve()
		{
			while (true)
			{
				HttpListenerContext context;
				try
				{
					context = this._Listener.GetContext();
				}
				catch (Exception)
				{
					return;
				}

				string path = context.Request.Url.AbsolutePath;
				byte[] content;
				lock (this._Requests)
					this._Requests.Add(path);
				lock (this._Files)
					this._Files.TryGetValue(path, out content);
				try
				{
					if (content == null)
						context.Response.StatusCode = 404;
					else
						context.Response.ContentLength64 = content.Length;
					for (int offset = 0; content != null && offset < content.Length; offset += 4096)
					{
						context.Response.OutputStream.Write(content, offset, Math.Min(4096, content.Length - offset));
						if (path == this.SlowPath)
							Thread.Sleep(200);
					}
					context.Response.Close();
				}
				catch (Exception)
				{
					// the launcher stopped reading
				}
			}
		}

		private static byte[] CompileExecutable()
		{
			string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".exe");
			CompilerParameters parameters = new CompilerParameters { GenerateExecutable = true, OutputAssembly = path };
			CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, "class Editor { static void Main() { System.IO.File.WriteAllText(\"started\", \"\"); } }");
			Assert.Empty(results.Errors);
			byte[] executable = File.ReadAllBytes(path);
			File.Delete(path);
			return executable;
		}

		#endregion
	}
}
