/*
 * Shows a byte transfer as a bar and a footer line such as "340KB of 2MB – 17%". Setting
 * TotalBytes picks the unit for the total, and each Percent set resizes the bar and rewrites the
 * footer from TotalBytes, so TotalBytes should be set first. Closing the window only hides it, so
 * one instance can be shown again.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;

namespace GALMEDOR {
	/// <summary>
	/// Interaction logic for Progress.xaml
	/// </summary>
	public partial class Progress : Window {
		
		public Progress() {
			this.InitializeComponent();
			this.SizeToContent = SizeToContent.WidthAndHeight;
			this.WindowStartupLocation= WindowStartupLocation.Manual;
			// The close is cancelled and Hide is posted to run later at background priority, so
			// the window object survives for reuse.
			this.Closing += (sender, e) => {
				e.Cancel= true;
				Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new DispatcherOperationCallback(delegate {
					this.Hide();
					return null;
				}), null);
			};
		}

		private void Window_Loaded(object sender, RoutedEventArgs e) {
			IntPtr handle= new System.Windows.Interop.WindowInteropHelper(this).Handle;
			// Clearing the WS_SYSMENU bit removes the title-bar system menu and its close button,
			// leaving CancelButton as the way to stop.
			SetWindowLong(handle, GWL_STYLE,GetWindowLong(handle, GWL_STYLE) & ~WS_SYSMENU);
		}
		const int GWL_STYLE= -16;
		const int WS_SYSMENU = 0x80000;
		[System.Runtime.InteropServices.DllImport("user32.dll", SetLastError=true)]
		static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

		public string Subtitle {
			get { return (string)SubtitleField.Content; }
			set { SubtitleField.Content= value; }
		}

		public string Footer {
			get { return (string)FooterField.Content; }
			set { FooterField.Content= value; }
		}


		double _Percent;
		public double Percent {
			get { return _Percent; }
			set {
				// Values above 1 are capped so the bar never outgrows Total; values below 0 are
				// not clamped.
				this._Percent= Math.Min(1,value);
				this.Bar.Width= this.Total.Width * this._Percent;
				uint bytesSoFar= (uint)Math.Round((double)this.TotalBytes * this._Percent);
				// At zero bytes the total's unit is reused, so the footer reads "0MB of 2MB"
				// rather than "0B of 2MB".
				ProgressUnits currentUnits= bytesSoFar==0 ? this.TotalUnits : (bytesSoFar < 1000 ? ProgressUnits.Bytes : (bytesSoFar < 1000000 ? ProgressUnits.Kilobytes : ProgressUnits.Megabytes));
				// Units are decimal: 340000 bytes becomes 340 KB, and 1500000 becomes 2 MB after
				// rounding.
				bytesSoFar= bytesSoFar >= 1000000 ? (uint)Math.Round((double)bytesSoFar/1000000) : (bytesSoFar >= 1000 ? (uint)Math.Round((double)bytesSoFar/1000) : bytesSoFar);
				uint totalUnits= this.TotalUnits == ProgressUnits.Megabytes ? (uint)Math.Round((double)TotalBytes/1000000) : (this.TotalUnits == ProgressUnits.Kilobytes ? (uint)Math.Round((double)TotalBytes/1000) : TotalBytes);
				this.Footer= string.Format("{0}{1} of {2}{3} – {4}%", bytesSoFar, this.Units[currentUnits], totalUnits, this.Units[this.TotalUnits], (uint)Math.Round(this._Percent*100));
			}
		}

		uint _TotalBytes;
		public uint TotalBytes {
			get { return _TotalBytes; }
			set { this._TotalBytes= value;
				this.TotalUnits= value < 1000 ? ProgressUnits.Bytes : (value < 1000000 ? ProgressUnits.Kilobytes : ProgressUnits.Megabytes);
			}
		}
		
		enum ProgressUnits { Bytes, Kilobytes, Megabytes }
		Dictionary<ProgressUnits, string> Units= new Dictionary<ProgressUnits, string> { { ProgressUnits.Bytes, "B" }, { ProgressUnits.Kilobytes, "KB" }, { ProgressUnits.Megabytes, "MB" } };
		ProgressUnits TotalUnits;

		/// <summary>
		/// Stops the transfer through the Looper before hiding, so the window never stays open over
		/// a cancelled transfer.
		/// </summary>
		private void CancelButton_Click(object sender, RoutedEventArgs e) {
			WELVIRIO.Looper.CancelTransfer();
			this.Hide();
		}
	}
}
