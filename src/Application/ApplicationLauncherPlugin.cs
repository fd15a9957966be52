/*
 * Launches applications described by remote descriptor XML: it fetches the descriptor from an
 * update URL, tidies older local directories, replaces the launcher itself when a newer installer
 * is listed, downloads changed files, saves the descriptor and starts the executable. Init starts
 * this from command-line options. Otherwise, after the first window shows, it writes the version
 * to the status bar and checks each stored application's update URL in the background. File
 * updates run on a BackgroundWorker while a modal progress form blocks the caller. _UpdateTask is
 * the state shared by the worker, the progress handlers and the Cancel button.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Forms;
using System.ComponentModel;
using System.Reflection;

using Cytera.Mesa.Data.Store;
using Cytera.Mesa.Gui.Controls;
using Cytera.Mesa.Util;
using Cytera.Verde.Application;
using Cytera.Verde.FileDownload;

namespace Cytera.ApplicationLauncherPlugin.Application
{
	public class ApplicationLauncherPlugin : ApplicationPlugin
	{
		private const string DefaultDefaultUpdateUrl = "http://machine:port/cms/contenteditor";

		private const string ApplicationParam = "/application";

		private const string SilentLaunchParam = "/silentlaunch";
		private const string SilentModeParam = "/s";

		private const string LaunchApplicationParam = "-launchapplication";
		private const string LaunchApplicationUrlParam = "-launchapplicationurl";

		/// <summary>
		/// Looks up the registered plugin from the host application, so callers share the instance
		/// the host created.
		/// </summary>
		public static ApplicationLauncherPlugin Instance
		{
			get
			{
				return (ApplicationLauncherPlugin)Cytera.Verde.Application.Application.Instance.GetPlugin(typeof(ApplicationLauncherPlugin));

			}
		}

		/// <summary>
		/// Last URL accepted from the clipboard, or the constant once nothing else was seen.
		/// </summary>
		private string _DefaultUpdateUrl;
		private string _FailedUpdateUrl;
		/// <summary>
		/// Replaced for each UpdateFiles run and left in place afterwards; progress reporting and
		/// the Cancel button act on it.
		/// </summary>
		private UpdateTask _UpdateTask;
		private Gui.Controls.Forms.UpdateProgressForm _UpdateProgressForm;

		/// <summary>
		/// Timeout given to FileDownloadClient for each file unless a caller passes another.
		/// </summary>
		private const long DefaultDownloadTimeout = 180000;

		/// <summary>
		/// The form is built once, hidden, and reused by every update; its Cancel button only
		/// requests cancellation from the running worker.
		/// </summary>
		public ApplicationLauncherPlugin(ApplicationPluginContext context)
			: base(context)
		{
			// init up progress dialog

			this._UpdateProgressForm = new Cytera.ApplicationLauncherPlugin.Gui.Controls.Forms.UpdateProgressForm();
			this._UpdateProgressForm.Visible = false;

			this._UpdateProgressForm.TheCancelButton.Click += new EventHandler(this.UpdateProgressFormCancelButton_Click);

		}

		public string FailedUpdateUrl
		{
			get 
			{
				return this._FailedUpdateUrl;
			}

			set 
			{
				this._FailedUpdateUrl = value;
			}
		}

		public string DefaultUpdateUrl
		{
			get
			{
				string text = Clipboard.GetText();
				if (!string.IsNullOrEmpty(text))
				{
					text = text.Trim();
					Uri r;
					if (text.ToLower().StartsWith("http:") && Uri.TryCreate(text, UriKind.Absolute, out r))
						this._DefaultUpdateUrl = text;
				}
				if (this._DefaultUpdateUrl == null)
					this._DefaultUpdateUrl = DefaultDefaultUpdateUrl;

				return this._DefaultUpdateUrl;
			}
		}
		/// <summary>
		/// Scans the command-line options for an update URL. When one is found the application is
		/// launched and, on success, the launcher's own window is aborted; a failed launch shows an
		/// error and lets the launcher continue.
		/// </summary>
		public override void Init()
		{
			string[] args = Cytera.Verde.Application.Application.Instance.Args;
			string updateUrl = null;
			for (int i = 0; i < args.Length; i++)
			{
				string arg = args[i];
				// launch an application given its complete application descriptor xml
				if (arg.Equals(LaunchApplicationParam) && i + 1 < args.Length) 
				{
					// The XML may arrive split across several arguments. The first value is taken
					// as is, and later tokens are rejoined with single spaces until one starts
					// with "-". For example, "-launchapplication", "<app", "name='x'/>", "-s"
					// rebuilds "<app name='x'/>".
					StringBuilder applicationDescriptorXmlBuilder = new StringBuilder(args[++i]);
					while ((++i) < args.Length)
					{
						arg = args[i];
						if (arg.StartsWith("-"))
							break;
						
						applicationDescriptorXmlBuilder.Append(" " + arg);
					}
					// the option that ended the values is read by the outer loop
					i--;
					ApplicationDescriptor applicationDescriptor = ApplicationDescriptor.Create(applicationDescriptorXmlBuilder.ToString());
					
					// An unparsable descriptor stops option parsing altogether, keeping any URL
					// already found.
					if (applicationDescriptor == null)
						break;
						
					updateUrl = applicationDescriptor.UpdateUrl;
				}
				// launch an application given its application descriptor xml URL
				else if (arg.Equals(LaunchApplicationUrlParam))
				{
					// Every following non-option argument overwrites the URL, so the last one
					// before the next option wins.
					while ((++i) < args.Length)
					{
						arg = args[i];
						if (arg.StartsWith("-"))
							break;
						
						updateUrl = arg;
					}
					i--;
				}
			}
			if (updateUrl != null)
			{
				bool suppressLauncherWindow = false;
				// LaunchApplication returning normally, including when the user cancels the file
				// update and it returns null, counts as success and aborts the launcher window.
				try
				{
					LaunchApplication(updateUrl);
				}
				catch (Exception ex)
				{

					Console.WriteLine(ex);
					MessageBox.Show(string.Format("Failed to launch application \"{0}\".\nError: {1}", updateUrl, ex.Message), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
					// Setting the flag lets Init finish, so the launcher window still opens after
					// a failed launch.
					suppressLauncherWindow = true;
				}
				// suppress ApplicationLauncherWindow... we launched an application from the command line
				if (!suppressLauncherWindow)
					throw new ApplicationAbortException("ApplicationLauncher window suppressed due to flag");
			}

			// Reached only when no launch was requested or the launch failed; the status text and
			// the ping run wait until the first window exists.
			Cytera.Verde.Application.Application.Instance.AfterShowInitialWindow += new EventHandler(this.Application_AfterShowInitialWindow);
		}

		public override void Uninit()
		{
		}
		/// <summary>
		/// The order matters. Directories are reconciled before files land in them, and the
		/// launcher is replaced first because that exits the process. The descriptor XML and store
		/// entry are written only after the files are current, so a cancelled (null result) or
		/// failed update leaves the previously stored descriptor in place.
		/// </summary>
		public ApplicationDescriptor LaunchApplication(string updateUrl)
		{
			if (updateUrl == null)
				return null;

			ICachingDataStore applicationDescriptorDataStore = Cytera.Verde.Application.Application.Instance.GetDataStore(typeof(ApplicationDescriptor));
			// The stored descriptor, null on a first launch, is kept so the update task carries
			// both the old and the new descriptor.
			ApplicationDescriptor applicationDescriptor = applicationDescriptorDataStore.Get(updateUrl) as ApplicationDescriptor;
			ApplicationDescriptor newApplicationDescriptor = null;
			// The wait cursor covers the blocking fetch and is reset in finally on every path,
			// including the early return.
			Cursor.Current = Cursors.WaitCursor;
			try
			{
				string applicationDescriptorXml = ApplicationDescriptor.FetchRemoteApplicationDescriptorXml(updateUrl);
				newApplicationDescriptor = ApplicationDescriptor.Create(applicationDescriptorXml, updateUrl);

				this.FixApplicationDirectories(newApplicationDescriptor);

				this.UpdateLauncher(newApplicationDescriptor);
				
				try
				{	
					bool updateCancelled = this.UpdateFiles(applicationDescriptor, newApplicationDescriptor);
					if (updateCancelled)
						return null;
				}
				catch (Exception ex)
				{
					// Wraps update errors so the message says the failure happened while updating
					// files.
					throw new ApplicationAbortException(string.Format("Error updating application files.\n{0}", ex.Message));
				}

				newApplicationDescriptor.WriteLocalXml(applicationDescriptorXml);


				// Save returns the stored instance, which is then used for the executable path.
				newApplicationDescriptor = (ApplicationDescriptor)applicationDescriptorDataStore.Save(newApplicationDescriptor);

				string executablePath = newApplicationDescriptor.ApplicationExecutableFileName;
				ProcessStartInfo processStartInfo = new ProcessStartInfo(executablePath);
				// Runs from the shared directory, where UpdateFiles placed the files.
				processStartInfo.WorkingDirectory = newApplicationDescriptor.SharedDirectoryPath;
				Process.Start(processStartInfo);
			}
			finally
			{
				Cursor.Current = Cursors.Default;
			}

			return newApplicationDescriptor;
		}

		/// <summary>
		/// Returns at once when nothing is stored. Otherwise each descriptor is probed on a worker
		/// thread, and changes come back through ProgressChanged on the UI thread.
		/// </summary>
		public void PingApplications()
		{
			ICachingDataStore applicationDescriptorDataStore = Cytera.Verde.Application.Application.Instance.GetDataStore(typeof(ApplicationDescriptor));
			ApplicationDescriptor[] applicationDescriptors = (ApplicationDescriptor[])applicationDescriptorDataStore.GetAll();
			if (applicationDescriptors == null || applicationDescriptors.Length == 0)
				return;

			BackgroundWorker pingApplicationsBackgroundWorker = new BackgroundWorker();
			pingApplicationsBackgroundWorker.WorkerReportsProgress = true;
			pingApplicationsBackgroundWorker.WorkerSupportsCancellation = true;
			
			pingApplicationsBackgroundWorker.DoWork += new DoWorkEventHandler(this.PingApplicationsBackgroundWorker_DoWork);

			pingApplicationsBackgroundWorker.ProgressChanged += new ProgressChangedEventHandler(this.PingApplicationsBackgroundWorker_ProgressChanged);

			pingApplicationsBackgroundWorker.RunWorkerAsync(applicationDescriptors);
		}

		private void Application_AfterShowInitialWindow(object sender, EventArgs e)
		{
			WindowForm window = Cytera.Verde.Application.Application.Instance.InitialWindow as WindowForm;
			if (window != null)
				this.SetVersionStatus(window);

			this.PingApplications();
		}

		/// <summary>
		/// Does nothing if the window has no "VersionStatusLabelControl". Shows the entry
		/// assembly's version, that of the host executable rather than this plugin.
		/// </summary>
		private void SetVersionStatus(WindowForm window)
		{
			LabelControl statusLabelControl = window.GetStatusBarLabelControl("VersionStatusLabelControl");
			if (statusLabelControl == null)
				return;

			string version = Assembly.GetEntryAssembly().GetName().Version.ToString();
			if (!string.IsNullOrEmpty(version))
				statusLabelControl.Text = "Version: " + version;
		} 
		

		private void UpdateLauncher(ApplicationDescriptor newApplicationDescriptor)
		{
			Assembly launcherAssembly = Assembly.GetExecutingAssembly();
			Version launcherVersion = launcherAssembly.GetName().Version;
			ApplicationDescriptor.FileDescriptor launcherInstallerFileDescriptor = newApplicationDescriptor.LauncherInstallerDescriptor;

			Version remoteLauncherVersion = launcherInstallerFileDescriptor.Version;
			
			bool isRemoteLauncherVersionNewer = launcherVersion < remoteLauncherVersion;
			if (!isRemoteLauncherVersionNewer)
				return;

			string installerFilePath = newApplicationDescriptor.SharedDirectoryPath + launcherInstallerFileDescriptor.Name;
		
			// Downloads synchronously on the calling thread, before any update task of this launch
			// is created.
			this.UpdateFile(newApplicationDescriptor, launcherInstallerFileDescriptor, installerFilePath);

			string arguments = SilentModeParam + " " + SilentLaunchParam + " " + ApplicationParam + " " + newApplicationDescriptor.SharedApplicationDescriptorXmlFilePath;
			Process.Start(installerFilePath, arguments);
			
			System.Windows.Forms.Application.Exit();
			Environment.Exit(0);
		}

		/// <summary>
		/// Returns true only when the user cancelled; false also covers a null descriptor, an empty
		/// file list and all files already current. Otherwise it collects the stale files, starts
		/// Updater_DoWork on a worker and blocks in ShowDialog until EndUpdate hides the form. A
		/// worker error is then rethrown unless the run was cancelled.
		/// </summary>
		private bool UpdateFiles(ApplicationDescriptor oldApplicationDescriptor, ApplicationDescriptor newApplicationDescriptor)
		{
			if (newApplicationDescriptor == null)
				return false;

			ApplicationDescriptor.FileDescriptor[] remoteFileDescriptors = newApplicationDescriptor.FileDescriptors;
			if (remoteFileDescriptors == null || remoteFileDescriptors.Length == 0)
				return false;

			List<ApplicationDescriptor.FileDescriptor> updateFileDescriptorList = new List<ApplicationDescriptor.FileDescriptor>(remoteFileDescriptors.Length);

			for (int i = 0; i < remoteFileDescriptors.Length; i++)
			{
				ApplicationDescriptor.FileDescriptor remoteFileDescriptor = remoteFileDescriptors[i];

				string fileName = remoteFileDescriptor.Name;
				// A missing or unparsable size stays null.
				long? fileSize = null;
				{
					string sizeString = remoteFileDescriptor.Size;
					if (sizeString != null)
					{
						try
						{
							fileSize = long.Parse(sizeString);
						}
						catch { }
					}
				}
				string hash = remoteFileDescriptor.Hash;

				string filePath = newApplicationDescriptor.SharedDirectoryPath + fileName;
				FileInfo existingFileInfo = new FileInfo(filePath);
				 
				// A file is skipped only when it exists, its length equals the listed size, and
				// either no hash is listed or its SHA-1 string equals the hash. A null size never
				// equals a length, so such files are always downloaded. For example, size "2048"
				// with a 2048-byte local file and a matching hash is skipped.
				if (existingFileInfo.Exists) 
				{
					if (existingFileInfo.Length == fileSize)
					{
						string fileHash = FileUtils.GetSHA1HashString(filePath);
						if (hash == null || fileHash != null && fileHash.Equals(hash))
						{
							continue;
						}
					}
				}

				updateFileDescriptorList.Add(remoteFileDescriptor);
			}

			if (updateFileDescriptorList.Count == 0)
				return false;

			this._UpdateTask = new UpdateTask();
			this._UpdateTask.OldApplicationDescriptor = oldApplicationDescriptor;
			this._UpdateTask.NewApplicationDescriptor = newApplicationDescriptor;
			this._UpdateTask.UpdateFiles = updateFileDescriptorList.ToArray();

			BackgroundWorker updater = new BackgroundWorker();
			this._UpdateTask.Updater = updater;
			updater.WorkerReportsProgress = true;
			updater.WorkerSupportsCancellation = true;

			updater.DoWork += new DoWorkEventHandler(this.Updater_DoWork);
			updater.ProgressChanged += new ProgressChangedEventHandler(this.Updater_ProgressChanged);
			updater.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.Updater_RunWorkerCompleted);

			// The form starts invisible and becomes fully visible on the first progress report, so
			// a run with no reports never appears.
			this._UpdateProgressForm.Opacity = 0;
			this._UpdateProgressForm.Text = string.Format("Updating {0}", newApplicationDescriptor.DisplayName);
		
			updater.RunWorkerAsync(this._UpdateTask);

			// Modal and blocking; control returns here only when EndUpdate hides the form.
			this._UpdateProgressForm.ShowDialog();

			// The run counts as cancelled if cancellation was requested or the worker ended
			// cancelled.
			bool cancelled = this._UpdateTask.Updater.CancellationPending;
			if (this._UpdateTask.CompletedEventArgs != null)
				cancelled = cancelled || this._UpdateTask.CompletedEventArgs.Cancelled;

			if (!cancelled && this._UpdateTask.CompletedEventArgs != null && this._UpdateTask.CompletedEventArgs.Error != null)
				throw this._UpdateTask.CompletedEventArgs.Error;

			return cancelled;
		}

		/// <summary>
		/// Runs on the worker thread. Before each file it checks for cancellation, reports overall
		/// progress as file n of count, then downloads the file. A download exception escapes to
		/// RunWorkerCompleted as Error. For example, the 3rd of 8 files reports value 3 of maximum
		/// 8.
		/// </summary>
		private void Updater_DoWork(object sender, DoWorkEventArgs e)
		{
			UpdateTask updateTask = (UpdateTask)e.Argument;

			BackgroundWorker updater = updateTask.Updater;
			ApplicationDescriptor newApplicationDescriptor = updateTask.NewApplicationDescriptor;

			ApplicationDescriptor.FileDescriptor[] updateFileDescriptors = updateTask.UpdateFiles;
			int updateFileCount = updateFileDescriptors.Length;

			for (int i = 0; i < updateFileDescriptors.Length; i++)
			{
				if (updater.CancellationPending)
				{
					e.Cancel = true;
					return;
				}

				int fileNumber = i + 1;

				ApplicationDescriptor.FileDescriptor fileDescriptor = updateFileDescriptors[i];
				string fileName = fileDescriptor.Name;

				string destinationFilePath = newApplicationDescriptor.SharedDirectoryPath + fileName;

				UpdateProgress updateProgress = new UpdateProgress();
				updateProgress.Message = string.Format("Updating file: {0} ({1} of {2})", fileName, fileNumber, updateFileCount);
				updateProgress.Type = UpdateProgressType.Information;
				updateProgress.Scope = UpdateProgressScope.Overall;

				updateProgress.MinimumProgressValue = 0;
				updateProgress.MaximumProgressValue = updateFileCount;

				updateProgress.CurrentProgressValue = fileNumber;

				this.ReportUpdateProgress(updateProgress);

				this.UpdateFile(newApplicationDescriptor, fileDescriptor, destinationFilePath);
			}

			// After the loop at least one overall report has stamped the time, so this branch runs
			// whenever every file was processed; it fills both bars.
			if (this._UpdateTask.LastReportedProgressTime != null)
			{
				UpdateProgress updateProgress = new UpdateProgress();
				updateProgress.Message = "Update completed";
				updateProgress.Type = UpdateProgressType.Information;
				updateProgress.Scope = UpdateProgressScope.Overall;

				updateProgress.MinimumProgressValue = 0;
				updateProgress.MaximumProgressValue = 1;

				updateProgress.CurrentProgressValue = 1;

				this.ReportUpdateProgress(updateProgress);


				updateProgress = new UpdateProgress();
				updateProgress.Message = "";
				updateProgress.Type = UpdateProgressType.Information;
				updateProgress.Scope = UpdateProgressScope.Individual;

				updateProgress.MinimumProgressValue = 0;
				updateProgress.MaximumProgressValue = 1;

				updateProgress.CurrentProgressValue = 1;

				this.ReportUpdateProgress(updateProgress);
			}
		}

		/// <summary>
		/// Drops per-file reports that arrive within 100 ms of the previous report unless they show
		/// a full bar; overall reports always pass. The percentage is floor(100*current/max), so 3
		/// of 8 gives 37.
		/// </summary>
		private void ReportUpdateProgress(UpdateProgress progress)
		{
			if (progress == null || this._UpdateTask == null)
				return;

			if (this._UpdateTask.LastReportedProgressTime != null && progress.Scope == UpdateProgressScope.Individual && progress.CurrentProgressValue != progress.MaximumProgressValue)
			{
				DateTime lastReportedProgressTime = (DateTime)this._UpdateTask.LastReportedProgressTime;
				if (DateTime.Now.Subtract(lastReportedProgressTime).TotalMilliseconds < 100)
					return;

			}

			int percentage = (int)Math.Floor(100 * (double)progress.CurrentProgressValue / progress.MaximumProgressValue);

			// Stamped on every report sent; Updater_DoWork and Updater_RunWorkerCompleted read it
			// to tell whether anything was shown.
			this._UpdateTask.LastReportedProgressTime = DateTime.Now;
			this._UpdateTask.Updater.ReportProgress(percentage, progress);
		}

		/// <summary>
		/// Runs on the UI thread for each report. It reveals the form on the first one, then routes
		/// the message and values by scope to the overall or per-file label and bar, setting only
		/// properties that changed.
		/// </summary>
		private void Updater_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			UpdateProgress progress = e.UserState as UpdateProgress;

			if (this._UpdateProgressForm.Opacity < 1)
			{
				this._UpdateProgressForm.Opacity = 1;
				this._UpdateProgressForm.Refresh();
			}

			Label progressLabel = null;
			System.Windows.Forms.ProgressBar progressBar = null;

			if (progress.Scope == UpdateProgressScope.Overall)
			{
				progressLabel = this._UpdateProgressForm.OverallProgressLabel;
				progressBar = this._UpdateProgressForm.OverallProgressBar;
			}
			else if (progress.Scope == UpdateProgressScope.Individual)
			{
				progressLabel = this._UpdateProgressForm.IndividualProgressLabel;
				progressBar = this._UpdateProgressForm.IndividualProgressBar;
			}

			if (progressLabel != null)
			{
				if (progressLabel.Text != progress.Message)
							progressLabel.Text = progress.Message;
			}

			if (progressBar != null)
			{
				// Minimum and maximum are set before the value, so the new value is checked
				// against the new range rather than the old one.
				if (progressBar.Minimum != progress.MinimumProgressValue)
					progressBar.Minimum = progress.MinimumProgressValue;
				
				if (progressBar.Maximum != progress.MaximumProgressValue)
					progressBar.Maximum = progress.MaximumProgressValue;

				if (progressBar.Value != progress.CurrentProgressValue)
					progressBar.Value = progress.CurrentProgressValue;
			}
		}
		
		/// <summary>
		/// Hiding the modal form ends ShowDialog in UpdateFiles.
		/// </summary>
		private void EndUpdate()
		{
			this._UpdateProgressForm.Hide();
		}

		/// <summary>
		/// Stores the result for UpdateFiles to read after ShowDialog returns. When progress was
		/// displayed, the form stays up another 2000 ms so the completion message remains visible;
		/// otherwise it closes at once.
		/// </summary>
		private void Updater_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			this._UpdateTask.CompletedEventArgs = e;
			if (this._UpdateTask.LastReportedProgressTime != null)
			{
				System.Windows.Forms.Timer updateCompleteTimer = new System.Windows.Forms.Timer();
				updateCompleteTimer.Tick += new EventHandler(this.UpdateCompleteTimer_Tick);
				updateCompleteTimer.Interval = 2000;
				updateCompleteTimer.Start();
			}
			else
			{
				this.EndUpdate();
			}
		}

		/// <summary>
		/// Fires once: closes the form, then stops and disposes its own timer.
		/// </summary>
		private void UpdateCompleteTimer_Tick(object sender, EventArgs e)
		{
			this.EndUpdate();
			System.Windows.Forms.Timer updateCompleteTimer = (System.Windows.Forms.Timer)sender;
			updateCompleteTimer.Stop();
			updateCompleteTimer.Dispose();
		}

		private void UpdateFile(ApplicationDescriptor applicationDescriptor, ApplicationDescriptor.FileDescriptor file, string destinationFilePath)
		{
			this.UpdateFile(applicationDescriptor, file, destinationFilePath, DefaultDownloadTimeout);
		}

		/// <summary>
		/// Files with no update URL are skipped silently, and a missing or unparsable size is
		/// passed to the client as -1. After the download, a recorded download error is rethrown.
		/// When a hash is listed, a mismatching SHA-1 deletes the file, ignoring delete errors, and
		/// throws IOException.
		/// </summary>
		private void UpdateFile(ApplicationDescriptor applicationDescriptor, ApplicationDescriptor.FileDescriptor file, string destinationFilePath, long timeout)
		{
			if (file.UpdateUrl == null)
				return;

			long updateFileSize = -1;
			if (file.Size != null)
			{
				try
				{
					updateFileSize = long.Parse(file.Size);
				}
				catch { }
			}


			FileInfo destinationFileInfo = new FileInfo(destinationFilePath);

			FileDownloadClient fileDownloadClient = new FileDownloadClient(destinationFileInfo, file.UpdateUrl, updateFileSize, timeout);
			fileDownloadClient.FileDownloadProgress += new FileDownloadProgressEventHandler(this.FileDownloadClient_FileDownloadProgress);

			try
			{
				fileDownloadClient.Download();

				if (fileDownloadClient.Exception != null)
					throw fileDownloadClient.Exception;

				if (file.Hash != null)
				{
					string fileHash = FileUtils.GetSHA1HashString(destinationFilePath);
					if (fileHash == null || !fileHash.Equals(file.Hash))
					{
						try
						{
							destinationFileInfo.Refresh();
							if (destinationFileInfo.Exists)
								destinationFileInfo.Delete();
						}
						catch { }
						throw new IOException(string.Format("Downloaded file \"{0}\" does not match its expected hash.", file.Name));
					}
				}
			}
			finally
			{
				// Removing a new delegate instance works because delegates compare by target and
				// method; doing it in finally detaches the handler whether the download succeeds
				// or throws.
				fileDownloadClient.FileDownloadProgress -= new FileDownloadProgressEventHandler(this.FileDownloadClient_FileDownloadProgress);
			}

		}

		/// <summary>
		/// Raised during a download; setting e.Cancel when cancellation is pending is how the
		/// Cancel button stops a file mid-transfer. Totals under 1024 bytes are shown in bytes and
		/// larger ones in whole kb by integer division, so 1500 of 2560 bytes reads "Downloaded:
		/// 1/2 kb".
		/// </summary>
		private void FileDownloadClient_FileDownloadProgress(object sender, FileDownloadProgressEventArgs e)
		{
			if (this._UpdateTask != null)
			{
				BackgroundWorker updater = this._UpdateTask.Updater;
				if (updater != null && updater.CancellationPending)
				{
					e.Cancel = true;
					return;
				}
			}

			long currentFileProgress = e.ProgressBytes;
			long currentFileTotalProgress = e.TotalBytes;
			string currentFileProgressUnits = "kb";
			
			if (currentFileTotalProgress < 1024)
			{
				currentFileProgressUnits = "bytes";
			}
			else
			{
				currentFileProgress = currentFileProgress / 1024;
				currentFileTotalProgress = currentFileTotalProgress / 1024;
			}

			string progressMessage = string.Format("Downloaded: {0}/{1} {2}",
				currentFileProgress,
				currentFileTotalProgress,
				currentFileProgressUnits);


			UpdateProgress updateProgress = new UpdateProgress();
			updateProgress.Message = progressMessage;
			updateProgress.Type = UpdateProgressType.Information;
			updateProgress.Scope = UpdateProgressScope.Individual;

			updateProgress.MinimumProgressValue = 0;
			// Raw byte counts drive the per-file bar; only the report that reaches TotalBytes
			// bypasses the 100 ms throttle.
			updateProgress.MaximumProgressValue = (int)e.TotalBytes;

			updateProgress.CurrentProgressValue = (int)e.ProgressBytes;

			this.ReportUpdateProgress(updateProgress);

		}

		/// <summary>
		/// Only requests cancellation; the worker loop and the download handler notice it at their
		/// next check.
		/// </summary>
		private void UpdateProgressFormCancelButton_Click(object sender, EventArgs e)
		{
			if (this._UpdateTask == null)
				return;

			this._UpdateTask.Updater.CancelAsync();
		}

		/// <summary>
		/// Finds directories from earlier versions by the part of the new DirectoryName after its
		/// first "_": "App_abc" gives "abc", and a name with no "_" is used whole. One matching
		/// user directory is renamed to the new user path so its contents carry over, and the
		/// process exits if that fails. Matching shared directories other than the new one are
		/// deleted with their contents, and failures are logged.
		/// </summary>
		private void FixApplicationDirectories(ApplicationDescriptor newApplicationDescriptor)
		{
			String updateUrlSuffix = newApplicationDescriptor.DirectoryName.Substring(newApplicationDescriptor.DirectoryName.IndexOf("_") + 1);

			DirectoryInfo[] userDirectories = FileUtils.FindSubDirectoriesWithSuffix(new DirectoryInfo(ApplicationDescriptor.UserApplicationsDirectoryPath), updateUrlSuffix);
			// Renaming happens only on exactly one match; none or several leave the user
			// directories untouched.
			if (userDirectories != null && userDirectories.Length == 1)
			{
				DirectoryInfo userDirectory = userDirectories[0];

				// A separator is appended so FullName compares in the same form as the
				// descriptor's path.
				if (userDirectory.FullName + Path.DirectorySeparatorChar != newApplicationDescriptor.UserDirectoryPath)
				{
					try
					{
						userDirectory.MoveTo(newApplicationDescriptor.UserDirectoryPath);
					}
					catch (Exception)
					{
						Console.WriteLine("Failed to rename directory " + userDirectory.FullName + " to " + newApplicationDescriptor.UserDirectoryPath + ". Please close any applications that may be using files in this directory.");

						System.Windows.Forms.Application.Exit();
						Environment.Exit(0);
					}
				}
			}

			DirectoryInfo[] sharedDirectories = FileUtils.FindSubDirectoriesWithSuffix(new DirectoryInfo(ApplicationDescriptor.SharedApplicationsDirectoryPath), updateUrlSuffix);
			foreach (DirectoryInfo sharedDirectory in sharedDirectories)
			{
				if (sharedDirectory.FullName + Path.DirectorySeparatorChar != newApplicationDescriptor.SharedDirectoryPath)
				{
					try
					{
						sharedDirectory.Delete(true);
					}
					catch (Exception e)
					{
						Console.WriteLine("Failed to delete stale shared application directory: " + sharedDirectory.FullName);
						Console.WriteLine(e.StackTrace);
					}
				}
			}
		}

		/// <summary>
		/// Fetches each stored descriptor's remote XML with a 5*1000 timeout. Any error, or an
		/// empty or unparsable reply, marks the application offline and keeps its stored remote
		/// version and display name. Only descriptors whose online state, version or name differ
		/// are cloned, changed and sent to the UI thread, so the stored originals are not modified
		/// here.
		/// </summary>
		private void PingApplicationsBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			BackgroundWorker pingApplicationsBackgroundWorker = sender as BackgroundWorker;

			ApplicationDescriptor[] applicationDescriptors = e.Argument as ApplicationDescriptor[];
			

			foreach (ApplicationDescriptor applicationDescriptor in applicationDescriptors)
			{
				string updateUrl = applicationDescriptor.UpdateUrl;
				bool isOnline = false;
				Version remoteVersion = applicationDescriptor.RemoteVersion;
				string displayName = applicationDescriptor.DisplayName;

				try
				{
					string remoteApplicationDescriptorXml = ApplicationDescriptor.FetchRemoteApplicationDescriptorXml(updateUrl, 5*1000);
					if (!string.IsNullOrEmpty(remoteApplicationDescriptorXml))
					{
						ApplicationDescriptor remoteApplicationDescriptor = ApplicationDescriptor.Create(remoteApplicationDescriptorXml, updateUrl);
						if (remoteApplicationDescriptor != null)
						{
							remoteVersion = remoteApplicationDescriptor.Version;
							displayName = remoteApplicationDescriptor.DisplayName;
							isOnline = true;
						}
					}
				}
				catch (Exception)
				{
				}

				// check if there was any change in the status of the application
				if (applicationDescriptor.IsUpdateUrlOnline != isOnline || applicationDescriptor.Version != remoteVersion || applicationDescriptor.DisplayName != displayName)
				{
					ApplicationDescriptor changedApplicationDescriptor = (ApplicationDescriptor)applicationDescriptor.Clone();
					changedApplicationDescriptor.IsUpdateUrlOnline = isOnline;
					changedApplicationDescriptor.RemoteVersion = remoteVersion;
					changedApplicationDescriptor.DisplayName = displayName;

					pingApplicationsBackgroundWorker.ReportProgress(0, changedApplicationDescriptor);
				}
			}
		}

		/// <summary>
		/// Saves the changed clone only if the store still holds an entry for its update URL, so an
		/// application removed while the ping ran is not added back.
		/// </summary>
		private void PingApplicationsBackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			ApplicationDescriptor applicationDescriptor = e.UserState as ApplicationDescriptor;

			ICachingDataStore applicationDescriptorDataStore = Cytera.Verde.Application.Application.Instance.GetDataStore(typeof(ApplicationDescriptor));

			ApplicationDescriptor existingApplicationDescriptor = applicationDescriptorDataStore.Get(applicationDescriptor.UpdateUrl) as ApplicationDescriptor;
			if (existingApplicationDescriptor == null)
				return;

			applicationDescriptorDataStore.Save(applicationDescriptor);
		}

		private enum UpdateProgressScope
		{
			Overall,
			Individual
		}

		private enum UpdateProgressType
		{
			Information,
			Error,
			Warning
		}

		/// <summary>
		/// One message for the form; Scope selects which label and bar receive the text and values.
		/// </summary>
		private class UpdateProgress
		{
			public UpdateProgressScope Scope;
			public UpdateProgressType Type;
			public string Message;
			public int CurrentProgressValue;
			public int MinimumProgressValue;
			public int MaximumProgressValue;
		}

		/// <summary>
		/// State of one UpdateFiles run, shared through _UpdateTask by the worker, the progress
		/// handlers, the completion handler and the Cancel button.
		/// </summary>
		private class UpdateTask
		{
			public ApplicationDescriptor OldApplicationDescriptor;
			public ApplicationDescriptor NewApplicationDescriptor;
			public ApplicationDescriptor.FileDescriptor[] UpdateFiles;

			public BackgroundWorker Updater;

			/// <summary>
			/// Null until the first report is sent; a value means progress was reported and the
			/// form was revealed.
			/// </summary>
			public DateTime? LastReportedProgressTime;
			/// <summary>
			/// Set on completion, before the form is hidden, so UpdateFiles can read the error and
			/// cancel state.
			/// </summary>
			public RunWorkerCompletedEventArgs CompletedEventArgs;
		}
	}
}
