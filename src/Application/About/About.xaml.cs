/*
 * Shows a window with the running assembly's version, optionally followed by firmware text. It
 * hides itself and re-shows the main window on Escape, on any left click, when it loses
 * activation, on a link click, or 1.5 seconds after its first render. Dismissals by the user set
 * BeenClosed, so the delayed timer close does nothing after them. The timer fires off the UI
 * thread, so the first render captures the UI SynchronizationContext and the timer callback
 * marshals back through it.
 */
using System;
using System.Windows;
using System.Windows.Input;

using System.Reflection;
using System.Windows.Controls;

using System.Windows.Media;


using GALMEDOR.Resources;

namespace GALMEDOR
{
    /// <summary>
    /// Interaction logic for About.xaml
    /// </summary>
    public partial class About : Window
    {
        /// <summary>
        /// Static, so it is captured once by the first rendered instance and shared by all later
        /// ones; CloseSplash needs it to run UI work from the timer thread.
        /// </summary>
        private static System.Threading.SynchronizationContext MainThreadContext;

        /// <summary>
        /// Set by each user dismissal path; the timer close only acts while this is still false.
        /// </summary>
        private bool BeenClosed = false;
        /// <summary>
        /// Keeps OnContentRendered from starting more than one close timer per instance.
        /// </summary>
        private bool Shown = false;

        private SolidColorBrush LinkColor = new SolidColorBrush(Color.FromArgb(255, 0, 179, 221));
        private SolidColorBrush LinkColorHover = new SolidColorBrush(Color.FromArgb(255, 173, 225, 255));

        public About()
        {
            InitializeComponent();
            this.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    Application.Current.MainWindow.Show();
                    this.Hide();

                    BeenClosed = true;
                    // Restores the normal link color so a leftover hover color does not show when
                    // the window is next displayed.
                    Link.Foreground = LinkColor;
                }
            };
            LinkButton.MouseEnter += LinkButton_MouseEnter;
            LinkButton.MouseLeave += LinkButton_MouseLeave;

            Refresh();
            Show();
        }

        private void LinkButton_MouseEnter(object sender, MouseEventArgs e)
        {
            Link.Foreground = LinkColorHover;
        }

        private void LinkButton_MouseLeave(object sender, MouseEventArgs e)
        {
            Link.Foreground = LinkColor;
        }

        public void Refresh(string firmware = null)
        {
            // A null firmware adds nothing; otherwise it becomes a parenthesised suffix, e.g.
            // "abc" gives " (abc)".
            firmware = firmware == null ? "" : string.Format(" ({0})", firmware);

            /* Display Version */
            string Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            Version = Version ?? "";
            if (Version.Length > 0)
            {
                var Parts = Version.Split('.');

                if (Parts == null || Parts.Length < 2)
                    return;
                else if (Parts.Length == 2 || Parts[2] == "0")
                    Version = string.Format("{0}.{1}", Parts[0], Parts[1]);
                else
                    Version = string.Format("{0}.{1}.{2}", Parts[0], Parts[1], Parts[2]);
            }

            this.Version.Content = string.Format("{0}{1}", Version, firmware);
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);

            Application.Current.MainWindow.Show();
            this.Hide();

            BeenClosed = true;
            Link.Foreground = LinkColor;
        }

        /// <summary>
        /// Losing activation, for example by clicking another window, dismisses the same way as the
        /// other paths.
        /// </summary>
        protected override void OnDeactivated(EventArgs e)
        {
            base.OnDeactivated(e);

            Application.Current.MainWindow.Show();
            this.Hide();

            BeenClosed = true;
            Link.Foreground = LinkColor;
        }

        private void LinkButton_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("https://www.manufacturer.example/");

            Application.Current.MainWindow.Show();
            this.Hide();

            BeenClosed = true;
            Link.Foreground = LinkColor;
        }

        private void CloseIfNotPreviouslyClosed()
        {
            if (BeenClosed == false)
            {
                Application.Current.MainWindow.Show();
                this.Hide();

                Link.Foreground = LinkColor;
            }
        }

        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);

            if (Shown == true)
                return;

            // OnContentRendered runs on the UI thread, so Current here is the UI context.
            if (MainThreadContext == null)
                MainThreadContext = System.Threading.SynchronizationContext.Current;

            Shown = true;

            // 1500 ms, firing once because AutoReset is false.
            var TimerDelay = 1.5 * 1000;
            var Timer = new System.Timers.Timer()
            {
                Interval = TimerDelay,
                AutoReset = false
            };
            Timer.Elapsed += CloseSplash;
            Timer.Start();
        }

        private void CloseSplash(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Send runs the close on the UI thread and blocks the timer thread until it finishes.
            MainThreadContext.Send((state) =>
            {
                CloseIfNotPreviouslyClosed();
            }, null);
        }
    }
}
