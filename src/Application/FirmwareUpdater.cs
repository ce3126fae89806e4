/*
 * Checks for, fetches and announces firmware updates, and shows a timed progress window for
 * installs. FirmwareUpdater runs Check on creation and on each timer tick. Check runs Refresh on a
 * background task, which reads a JSON manifest and compares its last entry with the connected
 * device's version. If the device is behind, or is factory blank, Refresh loads the firmware file
 * from a local cache or downloads it. It then sets Update to the file's path and fills the
 * window's text on the UI thread. The Busy flag and a lock keep refreshes from overlapping, and
 * the install button hands off to the caller's InstallFirmware callback.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.InteropServices;

using GALMEDOR.Misc ;
using static GALMEDOR.WELVIRIO;

using System.Windows.Documents;
using Newtonsoft.Json ;
using System.Threading;
using System.Linq;
using System.Timers;
using System.Threading.Tasks ;

using System.IO;
using System.Text;

using System.Text.RegularExpressions ;

namespace GALMEDOR
{
	/// <summary>
	/// A parsed firmware version: numeric major and minor parts plus an optional single maintenance
	/// letter, where '\0' means no letter.
	/// </summary>
	public class FirmwareVersion
	{
		public ushort Major ;
		public ushort Minor ;
		public char Maintenance ;
		public static FirmwareVersion Version(ushort major, ushort minor, char maintenance = '\0')
    	{
			FirmwareVersion version = new FirmwareVersion() ;
			version.Major = major ;
			version.Minor = minor ;
			version.Maintenance = maintenance ;
			return version ;
        }
        public static FirmwareVersion Version(string serialized)
        {
            string s = serialized; if (s == null) return null;
            // Accepts digits, a dot, exactly two digits and at most one lowercase letter; "2.05b"
            // gives Major 2, Minor 5, Maintenance 'b', while "2.5" or "2.05B" return null.
            Regex r = new Regex(@"^([0-9]+)\.([0-9][0-9])([a-z]?)$") ; if (r == null) return null ;
            Match d = r.Match(s); if (d == null || !d.Success || d.Groups.Count != 4) return null ;
            string vs = d.Groups[1].Value ;
            string fs = d.Groups[2].Value ;
            string ms = d.Groups[3].Value ;
            return Version((ushort)GALMEDORStringNumber.UnsignedIntValue(vs).Value, (ushort)GALMEDORStringNumber.UnsignedIntValue(fs).Value, ms == null || ms.Length == 0 ? '\0' : ms.ToCharArray()[0]) ;
        }
		/// <summary>
		/// Compares Major, then Minor, then Maintenance, and counts an equal version as up to date;
		/// 1.10 against 2.00 is false because Major decides first. Since '\0' sorts below any
		/// letter, 2.05 against 2.05a is false. A null latest is never up to date.
		/// </summary>
		public bool IsUpToDate(FirmwareVersion latest)
    	{
			if (latest == null) return false ;
			if (Major != latest.Major) return (Major > latest.Major) ;
			if (Minor != latest.Minor) return (Minor > latest.Minor) ;
			return (Maintenance >= latest.Maintenance) ;
		}
    }

	/// <summary>
	/// Holds the callback that the install button invokes, so the window itself never performs the
	/// installation.
	/// </summary>
	public class FirmwareUpdaterDelegate
	{
		public InstallFirmware InstallFirmware ;
		public FirmwareUpdaterDelegate(InstallFirmware installFirmware)
		{
			InstallFirmware = installFirmware ;
		}
    }

	public partial class FirmwareUpdater : Window
	{
		/// <summary>
		/// Captured in the constructor so Refresh can tell whether it is already on the UI thread
		/// and, if not, marshal window updates there.
		/// </summary>
		SynchronizationContext MainThreadContext;

    	public FirmwareUpdaterProgress Progress ;

		void Window_Loaded(object sender, RoutedEventArgs e)
		{
		}

		/// <summary>
		/// Cache folder for downloaded firmware images, one file per manifest entry name; the
		/// constructor creates it.
		/// </summary>
		string Folder = string.Format(@"{0}\GarraLia\WELVIRIO\updates\firmware", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)) ;
		Uri Manifest = new Uri(@"https://firmware.example/assets/1440/firmware/_.json") ;

    	/// <summary>
    	/// Set to the cached file's path once a newer image is ready, and reset to null when the
    	/// device is up to date.
    	/// </summary>
    	public Uri Update ;

    	public FirmwareUpdaterDelegate Delegate ;
    	public FirmwareUpdater(FirmwareUpdaterDelegate thedelegate)
    	{
			InitializeComponent() ;
			SizeToContent = System.Windows.SizeToContent.WidthAndHeight ;
			WindowStartupLocation = WindowStartupLocation.Manual ;
			// Centres the window in the work area using its current Width and Height.
			Left = SystemParameters.WorkArea.Width / 2.0 - Width / 2.0 ;
			Top = SystemParameters.WorkArea.Height / 2.0 - Height / 2.0 ;
			System.IO.Directory.CreateDirectory(Folder) ;

			Progress = new FirmwareUpdaterProgress();

			Delegate = thedelegate ;

			MainThreadContext = SynchronizationContext.Current ;
			// Registers Timer as a tick callback with a 300.0 interval, so update checks repeat
			// after the initial Check below.
			GALMEDORTimer.Timer(300.0, Timer, true);

            Check();
        }

        void Timer(object source, ElapsedEventArgs e)
        {
			Check() ;
        }

        /// <summary>
        /// Returns the previously downloaded image only if the file exists, its length equals the
        /// manifest size (1 to 50,000,000 bytes) and its MD5 matches the manifest hash. A
        /// wrong-sized or mismatching file is deleted, so the next call downloads it again.
        /// </summary>
        GALMEDORData Cached(FirmwareUpdateInfo info)
        {
			FirmwareUpdateInfo i = info ; if (i == null) return null ;
			string d = Folder; if (d == null) return null;
			string f = i.name; if (f == null || f.Length <= 0) return null ;
			string h = i.hash; if (h == null || h.Length <= 0) return null ;
			int n = i.size; if (n <= 0 || n > 50000000) return null;

			string p = string.Format(@"{0}\{1}", d, f) ; if (p == null || p.Length <= 0) return null ;
			if (File.Exists(p) == false) return null ;
			FileInfo fi = new FileInfo(p) ; if (fi == null) return null ;
			if (fi.Length != n)
			{
				File.Delete(p) ;
				return null ;
			}

			GALMEDORData data = GALMEDORData.DataWithContentsOfFile(p) ; if (data == null || data.Length != n || GALMEDORDataChecksum.MD5(data).ToString() != h)
			{
				File.Delete(p) ;
				return null ;
			}

        	return data ;
        }

        GALMEDORData Download(FirmwareUpdateInfo info)
        {
			FirmwareUpdateInfo i = info ; if (i == null) return null ;
			string d = Folder; if (d == null) return null;
			string f = i.name; if (f == null || f.Length <= 0) return null ;
			string h = i.hash; if (h == null || h.Length <= 0) return null ;
			int n = i.size; if (n <= 0 || n > 50000000) return null;

			string p = string.Format(@"{0}\{1}", d, f) ; if (p == null || p.Length <= 0) return null ;

			Uri mu = Manifest; if (mu == null) return null ;
			// Firmware files are fetched from the manifest's location with its last path segment
			// swapped for the entry name.
			Uri u = GALMEDORUriLastPathComponent.URLByReplacingLastPathComponent(mu, f); if (u == null) return null ;
			// Length and MD5 are checked before anything is written, so the cache only ever
			// receives an image that matched the manifest.
			GALMEDORData data = GALMEDORData.DataWithContentsOfURL(u) ; if (data == null || data.Length != n || GALMEDORDataChecksum.MD5String(data) != h)
			{
				return null ;
			}
			if (data.WriteToFile(p) == false) return null ;

			return data ;
		}

        void Refresh()
        {
			// Serialises refreshes started from overlapping timer tasks; together with Busy, a
			// refresh that finds one already running returns at once instead of waiting to repeat
			// the work.
			lock ("com.galmedor.1440-firmware-updater")
			{
				// Also skips the check while the device reports itself busy.
				if (Busy || Looper.Busy())
				{
					return ;
            	}
            	// Every exit path below resets Busy, or the timer could never trigger another
            	// refresh.
            	Busy = true ;

				// A factory-blank device has no version to compare, so it is offered the newest
				// image without the up-to-date test, and loopervs may stay null.
				bool factory = Looper.FactoryBlank ;
				FirmwareVersion loopervs = FirmwareVersion.Version(Looper.Version) ;

				if (factory == false && loopervs == null)
				{
					Busy = false ;
					return ;
				}

				GALMEDORData data = GALMEDORData.DataWithContentsOfURL(Manifest) ; if (data == null || data.Length == 0)
				{
					Busy = false ;
					return ;
				}
				string contents = System.Text.Encoding.UTF8.GetString(data.Bytes, 0, data.Bytes.Length) ; if (contents == null || contents.Length == 0)
				{
					Busy = false ;
					return ;
				}
				List<FirmwareUpdateInfo> all = Newtonsoft.Json.JsonConvert.DeserializeObject<List<FirmwareUpdateInfo>>(contents) ; if (all == null)
				{
					Busy = false ;
					return ;
				}

				// The manifest is a JSON array, and its last entry is taken as the newest release.
				FirmwareUpdateInfo info = all.Count < 1 ? null : all.Last() ; if (info == null)
				{
					Busy = false ;
					return ;
				}
				string d = Folder; if (d == null)
				{
					Busy = false ;
					return ;
				}
				string n = info.name ; if (n == null)
				{
					Busy = false ;
					return ;
				}
				string p = string.Format(@"{0}\{1}", d, n) ; if (p == null || p.Length <= 0)
				{
					Busy = false ;
					return ;
				}
				FirmwareVersion availablevs = FirmwareVersion.Version(info.version) ; if (availablevs == null)
				{
					Busy = false ;
					return ;
				}
				if (factory == false && loopervs.IsUpToDate(availablevs))
				{
					Update = null ;
					Busy = false ;
					return ;
				}
				// Prefers a verified cached copy and downloads only when none is usable.
				data = Cached(info);
				if (data == null || data.Length == 0)
				{
					data = Download(info) ;
					if (data == null || data.Length == 0)
					{
						Busy = false ;
						return ;
					}
				}

				string blurb ;

				Update = new Uri(p) ; if (Update == null)
				{
					Busy = false ;
					return ;
				}
				string v = availablevs.Maintenance == '\0' ? "" : availablevs.Maintenance.ToString() ; if (v == null)
				{
					Busy = false ;
					return ;
				}
				// loopervs can only be null here on a factory-blank device, which is why the
				// message below has a no-firmware variant.
				string u = loopervs == null || loopervs.Maintenance == '\0' ? "" : loopervs.Maintenance.ToString() ; if (u == null)
				{
					Busy = false ;
					return ;
				}
				blurb = loopervs != null ?
					string.Format("WELVIRIO {0}.{1}{2} is now available—you have {3}.{4}{5}. Would you like to install it now?", availablevs.Major, availablevs.Minor, v, loopervs.Major, loopervs.Minor, u) :
					string.Format("WELVIRIO {0}.{1}{2} is now available—you have no firmware installed. Would you like to install it now?", availablevs.Major, availablevs.Minor, v) ; if (blurb == null)
				{
					Busy = false ;
					return ;
				}
				// WPF controls may only be touched on the thread that owns them; the branch below
				// performs the same work through Send, which blocks until the UI thread has run
				// it.
				if (SynchronizationContext.Current == MainThreadContext)
				{
					FlowDocument doc = new FlowDocument() ; if (doc == null)
					{
						Busy = false ;
						return ;
					}
					System.Windows.Documents.List list = new System.Windows.Documents.List() ; if (list == null)
					{
						Busy = false ;
						return ;
					}
					list.MarkerStyle = TextMarkerStyle.Disc;
					// Each change string becomes one bulleted list item; a null changes list
					// throws here and is caught in Check.
					foreach (string i in info.changes)
					{
						Run run = new Run(i) ; if (run == null)
						{
							Busy = false ;
							return ;
						}
						Paragraph paragraph = new Paragraph(run) ; if (paragraph == null)
						{
							Busy = false ;
							return ;
						}
						ListItem item = new ListItem(paragraph) ; if (item == null)
						{
							Busy = false ;
							return ;
						}
						list.ListItems.Add(item) ;
					}
					doc.Blocks.Add(list) ;

					Blurb.Content = blurb ;
					Notes.Document = doc;
				}
				else
				{
					MainThreadContext.Send(delegate(object state)
					{
						FlowDocument doc = new FlowDocument() ; if (doc == null)
						{
							Busy = false ;
							return ;
						}
						System.Windows.Documents.List list = new System.Windows.Documents.List() ; if (list == null)
						{
							Busy = false ;
							return ;
						}
						list.MarkerStyle = TextMarkerStyle.Disc;
						foreach (string i in info.changes)
						{
							Run run = new Run(i) ; if (run == null)
							{
								Busy = false ;
								return ;
							}
							Paragraph paragraph = new Paragraph(run) ; if (paragraph == null)
							{
								Busy = false ;
								return ;
							}
							ListItem item = new ListItem(paragraph) ; if (item == null)
							{
								Busy = false ;
								return ;
							}
							list.ListItems.Add(item) ;
						}
						doc.Blocks.Add(list) ;

						Blurb.Content = blurb ;
						Notes.Document = doc;
					}, null);
				}


				Busy = false ;
			}
		}

		/// <summary>
		/// Runs Refresh on a pool thread so network and file work stay off the UI thread. Any
		/// exception is logged and Busy is cleared so a later tick can try again.
		/// </summary>
		public void Check()
		{
			Task.Factory.StartNew(() =>
			{
				try
				{
					Refresh();
				}
				catch (Exception ex)
				{
					Console.WriteLine("EXCEPTION :: {0}", ex.Message);
					Busy = false ;
				}
        	});
		}

		/// <summary>
		/// Shared by the timer tasks and the UI path; true while a refresh is in progress.
		/// </summary>
		bool Busy ;

    	void InstallButton_Click(object sender, RoutedEventArgs e)
    	{
			Delegate.InstallFirmware() ;
        }

        /// <summary>
        /// Closing only hides the window, so the same instance and its timer survive and it can be
        /// shown again.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
			e.Cancel = true ;
			this.Hide();
        }
    }

    public partial class FirmwareUpdaterProgress : Window
    {
		SynchronizationContext MainThreadContext;

        /// <summary>
        /// Win32 window-style index and the system-menu bit; clearing that bit removes the
        /// title-bar menu and close button.
        /// </summary>
        private const int GWL_STYLE = -16;
        private const int WS_SYSMENU = 0x80000;
        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

		public FirmwareUpdaterProgress()
		{
			InitializeComponent() ;
			SizeToContent = System.Windows.SizeToContent.WidthAndHeight ;
			WindowStartupLocation = WindowStartupLocation.Manual ;
			Left = SystemParameters.WorkArea.Width / 2.0 - Width / 2.0 ;
			Top = SystemParameters.WorkArea.Height / 2.0 - Height / 2.0 ;
			Slider.Minimum = 0.0 ;
			Slider.Maximum = 1.0 ;
			Slider.Value = 0.0 ;
		}

		void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// The window handle exists only once the window is loaded, which is why the style
			// change happens here rather than in the constructor.
			MainThreadContext = SynchronizationContext.Current ;
        	var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        	SetWindowLong(hwnd, GWL_STYLE, GetWindowLong(hwnd, GWL_STYLE) & ~WS_SYSMENU);
        }

        public void Begin()
        {
			Slider.Value = 0.0 ;
			Left = SystemParameters.WorkArea.Width / 2.0 - Width / 2.0 ;
			Top = SystemParameters.WorkArea.Height / 2.0 - Height / 2.0 ;
        	Show() ;
			// The bar advances on a fixed 13-second timeline, not on reported install progress.
			System.Windows.Duration duration = new System.Windows.Duration(TimeSpan.FromSeconds(13.0)) ;
			System.Windows.Media.Animation.DoubleAnimation animation = new System.Windows.Media.Animation.DoubleAnimation(0.0, 1.0, duration) ;
			Slider.BeginAnimation(ProgressBar.ValueProperty, animation);
        }

        public void End()
        {
			System.Windows.Duration duration = new System.Windows.Duration(TimeSpan.FromSeconds(0.5)) ;
			// Animates from the current value to 1 over half a second; Hide follows immediately
			// rather than waiting for the animation to finish.
			System.Windows.Media.Animation.DoubleAnimation animation = new System.Windows.Media.Animation.DoubleAnimation(1.0, duration) ;
			Slider.BeginAnimation(ProgressBar.ValueProperty, animation);

        	Hide() ;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
			e.Cancel = true ;
			this.Hide();
        }
    }
}
