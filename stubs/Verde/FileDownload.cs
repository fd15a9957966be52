// Stand-in of the host framework (Cytera.Verde.FileDownload): an HTTP download into a file, with
// progress and cancel. See README.md.
using System;
using System.ComponentModel;
using System.IO;
using System.Net;

namespace Cytera.Verde.FileDownload
{
	public delegate void FileDownloadProgressEventHandler(object sender, FileDownloadProgressEventArgs e);

	public class FileDownloadProgressEventArgs : CancelEventArgs
	{
		#region Fields

		private long _ProgressBytes;
		private long _TotalBytes;

		#endregion

		#region Constructors

		public FileDownloadProgressEventArgs(long progressBytes, long totalBytes)
		{
			this._ProgressBytes = progressBytes;
			this._TotalBytes = totalBytes;
		}

		#endregion

		#region Properties

		public long ProgressBytes => this._ProgressBytes;

		public long TotalBytes => this._TotalBytes;

		#endregion
	}

	public class FileDownloadClient
	{
		#region Fields

		private FileInfo _Destination;
		private string _Url;
		private long _Size;
		private long _Timeout;
		private Exception _Exception;

		#endregion

		#region Constructors

		public FileDownloadClient(FileInfo destination, string url, long size, long timeout)
		{
			this._Destination = destination;
			this._Url = url;
			this._Size = size;
			this._Timeout = timeout;
		}

		#endregion

		#region Properties

		/// <summary>
		/// What ended the last download early, a cancel included; null when it succeeded.
		/// </summary>
		public Exception Exception => this._Exception;

		#endregion

		#region Events

		public event FileDownloadProgressEventHandler FileDownloadProgress;

		#endregion

		#region Public Methods

		/// <summary>
		/// Fetches the address into the file; never throws. A failure or a cancel is left in
		/// Exception and the partial file is deleted.
		/// </summary>
		public void Download()
		{
			this._Exception = null;
			try
			{
				WebRequest request = WebRequest.Create(this._Url);
				request.Timeout = (int)this._Timeout;
				using (WebResponse response = request.GetResponse())
				using (Stream input = response.GetResponseStream())
				{
					this._Destination.Directory.Create();
					using (FileStream output = this._Destination.Create())
					{
						long totalBytes = this._Size >= 0 ? this._Size : response.ContentLength;
						long progressBytes = 0;
						byte[] buffer = new byte[8192];
						int count;
						while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
						{
							output.Write(buffer, 0, count);
							progressBytes += count;

							FileDownloadProgressEventArgs e = new FileDownloadProgressEventArgs(progressBytes, totalBytes);
							if (this.FileDownloadProgress != null)
								this.FileDownloadProgress(this, e);
							if (e.Cancel)
								throw new OperationCanceledException("The download was cancelled.");
						}
					}
				}
			}
			catch (Exception e)
			{
				this._Exception = e;
				this._Destination.Refresh();
				if (this._Destination.Exists)
					this._Destination.Delete();
			}
		}

		#endregion
	}
}
