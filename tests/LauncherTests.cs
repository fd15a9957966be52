/*
 * Exercises the launcher through the same wiring as Program.Join, using two addresses. _Url comes
 * from a live UpdateServer serving an application named editor. _DownUrl comes from a server
 * disposed at once, and the tests treat it as unreachable. Pointing XDG_CONFIG_HOME and
 * XDG_DATA_HOME at each test's own root sends the user and shared application folders there on
 * Unix. Modal dialogs are answered by Answer's timer queue, and background work is awaited by
 * WaitFor; parallel runs are off because the tests share the host instance, environment variables,
 * the clipboard and the plug-in's static Instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Cytera.ApplicationLauncherPlugin.Application;
using Cytera.ApplicationLauncherPlugin.Gui.Action.Handle.Strategy.Window;
using Cytera.ApplicationLauncherPlugin.Gui.Controls.Forms;
using Cytera.Mesa.Data.Store;
using Cytera.Mesa.Gui.Action.Handle;
using Cytera.Mesa.Gui.Controls;
using Cytera.Mesa.Gui.DataReference;
using Cytera.Verde.Application;
using Xunit;
using Host = Cytera.Verde.Application.Application;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ApplicationLauncher.Tests
{
	/// <summary>
	/// Each job through the plug-in's classes as the host's start joins them, against an update
	/// server on 127.0.0.1, with the user's folders in a temporary folder.
	/// </summary>
	public sealed class LauncherTests : IDisposable
	{
		#region Fields

		/// <summary>
		/// Body of data.txt, 64 KiB; the launch test also writes it locally so that the local copy
		/// matches the served one.
		/// </summary>
		private static readonly byte[] Data = Encoding.UTF8.GetBytes(new string('d', 64 * 1024));

		private string _Root = Path.Combine(Path.GetTempPath(), "launcher-tests-" + Guid.NewGuid().ToString("N"));
		private UpdateServer _Server = new UpdateServer();
		private string _DownUrl;
		private string _Url;

		#endregion

		#region Setup

		public LauncherTests()
		{
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(this._Root, "config"));
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(this._Root, "data"));
			// Only the address outlives this server, which is disposed at the end of the using;
			// the ping test expects that address to come out offline.
			using (UpdateServer stopped = new UpdateServer())
				this._DownUrl = stopped.ServeApplication("editor", "1.0.0.0", new Dictionary<string, byte[]>());
			this._Url = this._Server.ServeApplication("editor", "1.0.0.0", new Dictionary<string, byte[]> { { "data.txt", Data } });
		}

		public void Dispose()
		{
			this._Server.Dispose();
			if (Directory.Exists(this._Root))
				Directory.Delete(this._Root, true);
		}

		#endregion

		#region Jobs

		[Fact]
		public void StoreCreatesListsAndDeletesApplications()
		{
			Program.Join(new string[0]);
			ApplicationDescriptor created = (ApplicationDescriptor)Store.Create(new object[] { this._Url });
			Assert.True(File.Exists(created.SharedApplicationDescriptorXmlFilePath));
			Assert.True(Directory.Exists(created.UserDirectoryPath));

			// The second Join builds a new host and store, so this listing comes from a fresh
			// store rather than the one that ran Create; DisplayName comes from the served
			// descriptor.
			Program.Join(new string[0]);
			ApplicationDescriptor listed = (ApplicationDescriptor)Assert.Single(Store.GetAll());
			Assert.Equal(this._Url, listed.UpdateUrl);
			Assert.Equal("Content Editor", listed.DisplayName);

			// Delete and Get take the update address as the id, and deleting also removes the user
			// folder.
			Store.Delete(this._Url);
			Assert.False(Directory.Exists(created.UserDirectoryPath));
			Assert.Empty(Store.GetAll());
		}

		[Fact]
		public void LaunchUpdatesChangedFilesSavesAndStartsTheApplication()
		{
			WindowForm window = Program.Join(new string[0]);
			ApplicationDescriptor application = (ApplicationDescriptor)Store.Create(new object[] { this._Url });
			File.WriteAllBytes(application.SharedDirectoryPath + "data.txt", Data);
			this._Server.ServeApplication("editor", "2.0.0.0", new Dictionary<string, byte[]> { { "data.txt", Data } });
			Select(window, this._Url);

			// The window itself is the handler control, so the strategy finds its form and the
			// selected row from it.
			Assert.Same(ActionResponse.Succeeded, new LaunchStrategy().Invoke(new ActionRequest(window)));

			// A started file in the shared folder is the sign that the application ran; after
			// that, the new version must be in both the store and the saved XML.
			WaitFor(() => File.Exists(application.SharedDirectoryPath + "started"));
			Assert.Contains("/editor/Editor.exe", this._Server.Requests);
			Assert.DoesNotContain("/editor/data.txt", this._Server.Requests);
			Assert.Equal(new Version(2, 0, 0, 0), ((ApplicationDescriptor)Store.Get(this._Url)).Version);
			Assert.Equal(new Version(2, 0, 0, 0), ApplicationDescriptor.Create(application.SharedApplicationDescriptorXmlFilePath).Version);
		}

		[Fact]
		public void CommandLineLaunchesWithoutTheWindow()
		{
			string xml = "<ApplicationDescriptor><Name>Editor</Name><DisplayName>Content Editor</DisplayName><UpdateUrl>" + this._Url + "</UpdateUrl></ApplicationDescriptor>";
			// Built from the same XML, so it points at the folder that the command-line launch
			// uses.
			string started = ApplicationDescriptor.Create(xml).SharedDirectoryPath + "started";
			// Splitting on spaces breaks the XML at "Content Editor", so the plug-in has to accept
			// a descriptor spread over several arguments.
			foreach (string[] args in new string[][] { new string[] { "-launchapplicationurl", this._Url }, ("-launchapplication " + xml).Split(' ') })
			{
				Program.Join(args);
				// Init is expected to launch and then abort instead of returning; the marker is
				// deleted after each round so that the next round waits afresh.
				Assert.Throws<ApplicationAbortException>(() => ApplicationLauncherPlugin.Instance.Init());
				WaitFor(() => File.Exists(started));
				File.Delete(started);
			}
		}

		[Fact]
		public void NewApplicationAddsOneAndOffersAFailedAddressAgain()
		{
			WindowForm window = Program.Join(new string[0]);
			NewApplicationStrategy strategy = new NewApplicationStrategy();
			string offeredUrl = null;
			// One queue serves all three Invoke calls in order. The first dialog gets _Url and
			// succeeds. The second gets _DownUrl, and the dialog that follows is closed with OK
			// before Invoke returns Failed. The third opens already holding _DownUrl, which is
			// recorded before Cancel gives Aborted.
			Answer(EnterUpdateUrl(this._Url), EnterUpdateUrl(this._DownUrl), Close(DialogResult.OK), form =>
			{
				offeredUrl = ((NewApplicationStrategy.NewApplicationData)Grid(form).SelectedObject).UpdateUrl;
				form.DialogResult = DialogResult.Cancel;
			});

			Assert.Same(ActionResponse.Succeeded, strategy.Invoke(new ActionRequest(window)));
			Assert.NotNull(Store.Get(this._Url));
			Assert.Single(List(window).Items);

			Assert.Same(ActionResponse.Failed, strategy.Invoke(new ActionRequest(window)));
			Assert.Same(ActionResponse.Aborted, strategy.Invoke(new ActionRequest(window)));
			Assert.Equal(this._DownUrl, offeredUrl);
			Assert.Null(Store.Get(this._DownUrl));
		}

		[Fact]
		public void CopyUrlAndClearPreferencesActOnTheSelectedApplication()
		{
			WindowForm window = Program.Join(new string[0]);
			ApplicationDescriptor application = (ApplicationDescriptor)Store.Create(new object[] { this._Url });
			// Clear Preferences must delete this file but keep the user folder.
			File.WriteAllText(application.UserApplicationXmlFilePath, "<Application />");
			Select(window, this._Url);

			Assert.Same(ActionResponse.Succeeded, new CopyUrlStrategy().Invoke(new ActionRequest(window)));
			Assert.Equal(this._Url, Clipboard.GetText());

			Assert.Same(ActionResponse.Succeeded, new ClearPreferencesStrategy().Invoke(new ActionRequest(window)));
			Assert.False(File.Exists(application.UserApplicationXmlFilePath));
			Assert.True(Directory.Exists(application.UserDirectoryPath));
		}

		[Fact]
		public void PingMarksServedApplicationsOnlineAndOthersOffline()
		{
			WindowForm window = Program.Join(new string[0]);
			// Saved with an old DisplayName and version 0.9, so the ping must fill in the online
			// flag, RemoteVersion and the served DisplayName.
			Store.Save(ApplicationDescriptor.Create("<ApplicationDescriptor><Name>Editor</Name><DisplayName>Old</DisplayName><Version>0.9.0.0</Version></ApplicationDescriptor>", this._Url));
			ApplicationDescriptor down = ApplicationDescriptor.Create("<ApplicationDescriptor><Name>Down</Name><Version>1.0.0.0</Version></ApplicationDescriptor>", this._DownUrl);
			// Marked online first, so the wait passes only once the ping has set it offline.
			down.IsUpdateUrlOnline = true;
			Store.Save(down);

			// The ping's results arrive asynchronously, so WaitFor pumps messages until both flags
			// settle before the image indexes are checked.
			ApplicationLauncherPlugin.Instance.PingApplications();

			WaitFor(() => Get(this._Url).IsUpdateUrlOnline && !Get(this._DownUrl).IsUpdateUrlOnline);
			Assert.Equal(new Version(1, 0, 0, 0), Get(this._Url).RemoteVersion);
			Assert.Equal("Content Editor", Get(this._Url).DisplayName);
			Assert.Equal(0, Item(window, this._Url).ImageIndex);
			Assert.Equal(1, Item(window, this._DownUrl).ImageIndex);
		}

		[Fact]
		public void CancelOnTheProgressDialogStopsTheLaunch()
		{
			WindowForm window = Program.Join(new string[0]);
			ApplicationDescriptor application = (ApplicationDescriptor)Store.Create(new object[] { this._Url });
			// With SlowPath set to data.txt, the progress dialog is expected to stay open long
			// enough for the timer to press its Cancel button.
			this._Server.SlowPath = "/editor/data.txt";
			Select(window, this._Url);
			Answer(form => ((UpdateProgressForm)form).TheCancelButton.PerformClick());

			Assert.Same(ActionResponse.Aborted, new LaunchStrategy().Invoke(new ActionRequest(window)));
			Assert.False(File.Exists(application.SharedDirectoryPath + "started"));
		}

		[Fact]
		public void OpenLogFileOpensTheLogFolderAndSucceedsWhenCancelled()
		{
			WindowForm window = Program.Join(new string[0]);
			ApplicationDescriptor application = (ApplicationDescriptor)Store.Create(new object[] { this._Url });
			File.WriteAllText(application.LogFilePath, "log");
			Select(window, this._Url);
			string[] shownFiles = null;
			// Collects the row texts from every list in the dialog, then cancels; the strategy
			// must still report Succeeded.
			Answer(form =>
			{
				shownFiles = Descendants(form).OfType<ListView>().SelectMany(list => list.Items.Cast<ListViewItem>()).Select(item => item.Text).ToArray();
				form.DialogResult = DialogResult.Cancel;
			});

			Assert.Same(ActionResponse.Succeeded, new OpenLogFileStrategy().Invoke(new ActionRequest(window)));
			Assert.Contains("Editor.log", shownFiles);
		}

		#endregion

		#region Faults

		[Fact]
		public void LaunchEndsWithAnErrorWhenADownloadFailsOrAHashDoesNotMatch()
		{
			Program.Join(new string[0]);
			// Computed from the remote XML directly, since the store holds no entry for this
			// address.
			string started = ApplicationDescriptor.Create(ApplicationDescriptor.FetchRemoteApplicationDescriptorXml(this._Url), this._Url).SharedDirectoryPath + "started";
			// In two rounds, data.txt's body is replaced first by null and then by other bytes;
			// each round must abort with the same message prefix and start nothing.
			foreach (byte[] served in new byte[][] { null, Encoding.UTF8.GetBytes("tampered") })
			{
				this._Server.Put("/editor/data.txt", served);
				ApplicationAbortException exception = Assert.Throws<ApplicationAbortException>(() => ApplicationLauncherPlugin.Instance.LaunchApplication(this._Url));
				Assert.StartsWith("Error updating application files.\n", exception.Message);
				Assert.False(File.Exists(started));
			}
		}

		#endregion

		#region Helpers

		/// <summary>
		/// Goes through Host.Instance, so it always follows the host built by the most recent Join.
		/// </summary>
		private static ICachingDataStore Store => Host.Instance.GetDataStore(typeof(ApplicationDescriptor));

		private static ApplicationDescriptor Get(string updateUrl)
		{
			return (ApplicationDescriptor)Store.Get(updateUrl);
		}

		private static ListView List(WindowForm window)
		{
			return window.Controls.OfType<ListView>().Single();
		}

		private static ListViewItem Item(WindowForm window, string updateUrl)
		{
			// Finds the row by the update address of the descriptor it shows; Single fails if
			// there is none or more than one.
			return List(window).Items.Cast<ListViewItem>().Single(item => ((ApplicationDescriptor)((IDataDisplayItem)item).Data).UpdateUrl == updateUrl);
		}

		private static void Select(WindowForm window, string updateUrl)
		{
			window.Show();
			Item(window, updateUrl).Selected = true;
		}

		private static PropertyGrid Grid(Form form)
		{
			return form.Controls.OfType<PropertyGrid>().Single();
		}

		private static IEnumerable<Control> Descendants(Control control)
		{
			return control.Controls.Cast<Control>().SelectMany(child => new Control[] { child }.Concat(Descendants(child)));
		}

		private static Action<Form> EnterUpdateUrl(string updateUrl)
		{
			// Sets the address on the object in the dialog's property grid and accepts the dialog.
			return form =>
			{
				((NewApplicationStrategy.NewApplicationData)Grid(form).SelectedObject).UpdateUrl = updateUrl;
				form.DialogResult = DialogResult.OK;
			};
		}

		private static Action<Form> Close(DialogResult result)
		{
			return form => form.DialogResult = result;
		}

		/// <summary>
		/// Answers the modal dialogs as they open, in order, from a timer on this thread.
		/// </summary>
		private static void Answer(params Action<Form>[] answers)
		{
			Queue<Action<Form>> queue = new Queue<Action<Form>>(answers);
			HashSet<Form> answered = new HashSet<Form>();
			// A Windows Forms timer ticks on this thread even while ShowDialog runs its modal
			// loop, so answers arrive while the strategy under test is blocked.
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
			timer.Tick += delegate
			{
				foreach (Form form in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToArray())
				{
					// Only visible modal forms count, and the set keeps a form that stays open
					// across ticks from being answered twice.
					if (queue.Count > 0 && form.Modal && form.Visible && answered.Add(form))
						queue.Dequeue()(form);
				}
				if (queue.Count == 0)
					timer.Dispose();
			};
			timer.Start();
		}

		private static void WaitFor(Func<bool> condition)
		{
			Stopwatch stopwatch = Stopwatch.StartNew();
			// Polls every 20 ms for up to 20 seconds, processing queued window messages each time
			// so that work posted back to this thread can finish; the final assert fails if the
			// condition never held.
			while (!condition() && stopwatch.Elapsed < TimeSpan.FromSeconds(20))
			{
				System.Windows.Forms.Application.DoEvents();
				Thread.Sleep(20);
			}
			Assert.True(condition());
		}

		#endregion
	}
}
