/*
 * A progress window for the software update: the caller opens it with Begin, feeds fractions
 * through Update and hides it with End, while its Cancel and Install buttons call the two
 * callbacks held in Delegate. The bar always runs from 0 to 1. Closing only hides the window, and
 * once loaded its title-bar system menu is removed.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.InteropServices;

namespace GALMEDOR
{
    /// <summary>
    /// Pairs the two callbacks that the Cancel and Install buttons invoke.
    /// </summary>
    public class SoftwareUpdaterProgressDelegate
    {
        public CancelSoftwareUpdate CancelSoftwareUpdate;
        public InstallSoftwareUpdate InstallSoftwareUpdate;

        public SoftwareUpdaterProgressDelegate(CancelSoftwareUpdate cancel, InstallSoftwareUpdate install)
        {
            this.CancelSoftwareUpdate = cancel;
            this.InstallSoftwareUpdate = install;
        }
    }

    /// <summary>
    /// Interaction logic for SoftwareUpdaterProgress.xaml
    /// </summary>
    public partial class SoftwareUpdaterProgress : Window
    {
        const int GWL_STYLE = -16;    //WPF's Message code for Title Bar's Style
        const int WS_SYSMENU = 0x80000; //Window Style for hiding Close button

        /// <summary>
        /// Win32 calls used to read and rewrite the window's style bits.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        System.Threading.SynchronizationContext MainThreadContext;

        public SoftwareUpdaterProgressDelegate Delegate;

        public SoftwareUpdaterProgress(SoftwareUpdaterProgressDelegate thedelegate)
        {
            InitializeComponent();

            this.SizeToContent = System.Windows.SizeToContent.WidthAndHeight;
            this.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
            this.Left = SystemParameters.WorkArea.Width / 2 - this.Width / 2;
            this.Top = SystemParameters.WorkArea.Height / 2 - this.Height / 2;

            this.Slider.Minimum = 0.0;
            this.Slider.Maximum = 1.0;
            this.Slider.Value = 0.0;

            this.Delegate = thedelegate;
        }

        /// <summary>
        /// The window handle exists only once the window has loaded, so the style is read here and
        /// written back with the WS_SYSMENU bit cleared.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.MainThreadContext = System.Threading.SynchronizationContext.Current;

            var hWnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            SetWindowLong(hWnd, GWL_STYLE, GetWindowLong(hWnd, GWL_STYLE) & ~WS_SYSMENU);
        }

        /// <summary>
        /// A null title or message leaves the window untouched. Indeterminate mode keeps the
        /// current Value; otherwise the bar restarts at 0. The window is re-centred in the work
        /// area on each call.
        /// </summary>
        public void Begin(String title, String message, bool indeterminate = false)
        {
            if (title == null || message == null)
            {
                return;
            }

            Title = title;

            Blurb.Content = message;

            if (indeterminate)
            {
                Slider.IsIndeterminate = true;
            }
            else
            {
                Slider.Value = 0.0;
                Slider.IsIndeterminate = false;
            }

            this.Left = SystemParameters.WorkArea.Width / 2 - this.Width / 2;
            this.Top = SystemParameters.WorkArea.Height / 2 - this.Height / 2;

            this.Show();
        }

        /// <summary>
        /// Clamps to 0..1 and turns anything from 0.97 up into a full bar: 1.3 and 0.975 both give
        /// 1.0, and -0.2 gives 0.
        /// </summary>
        public void Update(double value)
        {
            value = Math.Max(0.0, value);
            value = Math.Min(value, 1.0);

            if (value >= 0.97)
            {
                value = 1.0;
            }

            Slider.Value = value;
        }

        /// <summary>
        /// Fills a determinate bar before hiding; an indeterminate bar is left as it is.
        /// </summary>
        public void End()
        {
            if (Slider.IsIndeterminate == false)
            {
                Slider.Value = 1.0;
            }

            this.Hide();
        }

        /// <summary>
        /// Closing only hides, keeping the instance for the next Begin.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true;

            Hide();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Delegate.CancelSoftwareUpdate();
        }

        private void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            this.Delegate.InstallSoftwareUpdate();
        }
    }
}
