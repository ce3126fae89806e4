/*
 * Checks an appcast feed for a newer build with NetSparkleUpdater, shows the version and release
 * notes in this window, then downloads, reports progress and installs the update. Check starts a
 * quiet check; an available update goes to Show; InstallButton_Click hides the window and starts
 * the download; the library's download events drive the SoftwareUpdaterProgress window, whose
 * Cancel and Install buttons call back into CancelSoftwareUpdate and InstallSoftwareUpdate.
 * Library events may arrive off the UI thread, so each handler marshals through the
 * SynchronizationContext captured in the constructor, which must therefore run on the UI thread.
 * Show sets Update, the start event sets Path, and installing needs both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;

namespace GALMEDOR
{
    /// <summary>
    /// Holds one InstallSoftware callback supplied by the caller.
    /// </summary>
    public class SoftwareUpdaterDelegate
    {
        public InstallSoftware InstallSoftware;

        public SoftwareUpdaterDelegate(InstallSoftware installSoftware)
        {
            this.InstallSoftware = installSoftware;
        }
    }

    /// <summary>
    /// Interaction logic for SoftwareUpdater.xaml
    /// </summary>
    public partial class SoftwareUpdater : Window
    {
        /// <summary>
        /// Captured on the constructing thread; each library event handler sends its UI work
        /// through it synchronously.
        /// </summary>
        System.Threading.SynchronizationContext MainThreadContext;
        NetSparkleUpdater.SparkleUpdater sparkle;

        public SoftwareUpdaterProgress Progress = null;
        public SoftwareUpdaterDelegate Delegate;

        private bool Busy = false;

        /// <summary>
        /// The update last shown; InstallSoftware downloads it and InstallSoftwareUpdate installs
        /// it.
        /// </summary>
        public NetSparkleUpdater.AppCastItem Update = null;
        /// <summary>
        /// Download path reported when the download starts; Show clears it so a new update never
        /// pairs with an earlier file.
        /// </summary>
        public string Path = null;

        public SoftwareUpdater(SoftwareUpdaterDelegate thedelegate)
        {
            InitializeComponent();

            this.SizeToContent = SizeToContent.WidthAndHeight;
            this.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
            this.Left = SystemParameters.WorkArea.Width / 2 - this.Width / 2;
            this.Top = SystemParameters.WorkArea.Height / 2 - this.Height / 2;

            // Created up front and wired to this window's cancel and install methods.
            this.Progress = new SoftwareUpdaterProgress(new SoftwareUpdaterProgressDelegate(CancelSoftwareUpdate, InstallSoftwareUpdate));

            this.Delegate = thedelegate;

            this.MainThreadContext = System.Threading.SynchronizationContext.Current;

            // Signatures are checked by a DSAChecker in strict mode with the key file
            // NetSparkle_DSA.pub; UIFactory is null so the library shows none of its own windows
            // and this class supplies the UI.
            sparkle = new NetSparkleUpdater.SparkleUpdater("https://www.vendor.example/assets/1440/software/windows/_.xml", new NetSparkleUpdater.SignatureVerifiers.DSAChecker(NetSparkleUpdater.Enums.SecurityMode.Strict, null, "NetSparkle_DSA.pub"))
            {
                UIFactory = null
            };

            sparkle.DownloadStarted += this.SparkleUpdateStartedDownloading;
            sparkle.DownloadFinished += this.SparkleUpdateFinishedDownloading;

            sparkle.DownloadHadError += this.SparkleUpdateDownloadError;
            sparkle.DownloadMadeProgress += this.SparkleUpdateDownloadMadeProgress;

            sparkle.CloseApplication += this.SparkleUpdateBounceApplication;

            // Sets TLS 1.2 as the protocol for the library's web requests.
            sparkle.SecurityProtocolType = System.Net.SecurityProtocolType.Tls12;

            sparkle.StartLoop(false);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Returns without showing when the update or its version is missing, or the running
        /// version has fewer than two parts.
        /// </summary>
        public void Show(NetSparkleUpdater.AppCastItem update)
        {
            if (update == null)
            {
                return;
            }

            var version = update.Version;
            if (version == null)
            {
                return;
            }

            String current = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            if (current == null)
            {
                current = "";
            }

            if (current.Length > 0)
            {
                var versionNumbers = current.Split('.');
                if (versionNumbers == null || versionNumbers.Length < 2)
                {
                    return;
                }

                if (versionNumbers.Length == 2 || versionNumbers[2] == "0")
                {
                    current = String.Format("{0}.{1}", versionNumbers[0], versionNumbers[1]);
                }
                else
                {
                    current = String.Format("{0}.{1}.{2}", versionNumbers[0], versionNumbers[1], versionNumbers[2]);
                }
            }

            var format = "WELVIRIO {0} is now available—you have {1}. Would you like to install it now?";
            var message = String.Format(format, version, current);
            if (message == null)
            {
                Busy = false;
                return;
            }

            var doc = new System.Windows.Documents.FlowDocument();
            if (doc == null)
            {
                Busy = false;
                return;
            }

            var list = new System.Windows.Documents.List();
            if (list == null)
            {
                Busy = false;
                return;
            }

            list.MarkerStyle = TextMarkerStyle.Disc;

            // Notes are parsed as XML; only a document whose root is ul yields separate items, and
            // a parse failure leaves ul null.
            System.Xml.Linq.XElement ul = null;
            try
            {
                var xdoc = System.Xml.Linq.XDocument.Parse(update.Description);
                ul = xdoc.Element("ul");
            }
            catch (Exception)
            {
            }

            // Notes that are no list of items are shown whole, as one item.
            var lis = (ul != null) ? ul.Elements("li") : new[] { new System.Xml.Linq.XElement("li", update.Description) };

            foreach (var li in lis)
            {
                // The item text is the element's concatenated inner text, so markup inside an li
                // is flattened.
                var text = li.Value;
                if (text == null)
                {
                    continue;
                }

                var run = new System.Windows.Documents.Run(text);
                if (run == null)
                {
                    Busy = false;
                    return;
                }

                var paragraph = new System.Windows.Documents.Paragraph(run);
                if (paragraph == null)
                {
                    Busy = false;
                    return;
                }

                var item = new System.Windows.Documents.ListItem(paragraph);
                if (item == null)
                {
                    Busy = false;
                    return;
                }

                list.ListItems.Add(item);
            }

            doc.Blocks.Add(list);

            this.Blurb.Content = message;
            this.Notes.Document = doc;

            this.Update = update;
            // Reset so a later install never uses a path from an earlier download.
            this.Path = null;

            // The progress window starts with Cancel offered and Install hidden until a download
            // finishes.
            this.Progress.CancelButton.Visibility = System.Windows.Visibility.Visible;
            this.Progress.InstallButton.Visibility = System.Windows.Visibility.Hidden;

            base.Show();
        }

        private Misc.GALMEDORData Download()
        {
            return null;
        }

        /// <summary>
        /// An async void method, so Check gets no result or exception back. A null result does
        /// nothing; otherwise the result is handled on the UI thread via Send, which waits until
        /// that work is done.
        /// </summary>
        private async void Refresh()
        {
            var info = await sparkle.CheckForUpdatesQuietly();
            if (info == null)
            {
                return;
            }

            this.MainThreadContext.Send(delegate (object state)
            {
                if (info.Status == NetSparkleUpdater.Enums.UpdateStatus.UpdateAvailable)
                {
                    var updates = info.Updates;
                    if (updates == null || updates.Count < 1)
                    {
                        return;
                    }

                    // Only the first listed update is offered.
                    var update = updates[0];
                    if (update == null)
                    {
                        return;
                    }

                    Show(update);
                }
                else if (info.Status == NetSparkleUpdater.Enums.UpdateStatus.UpdateNotAvailable)
                {
                    String current = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                    if (current == null)
                    {
                        return;
                    }

                    if (current.Length > 0)
                    {
                        var versionNumbers = current.Split('.');
                        if (versionNumbers == null || versionNumbers.Length < 2)
                        {
                            return;
                        }

                        if (versionNumbers.Length == 2 || versionNumbers[2] == "0")
                        {
                            current = String.Format("{0}.{1}", versionNumbers[0], versionNumbers[1]);
                        }
                        else
                        {
                            current = String.Format("{0}.{1}.{2}", versionNumbers[0], versionNumbers[1], versionNumbers[2]);
                        }
                    }

                    var format = "Version {0} is the newest WELVIRIO software available.";
                    var message = String.Format(format, current);

                    System.Windows.MessageBox.Show(message, "You're up to date!", MessageBoxButton.OK);
                }
            }, null);
        }

        /// <summary>
        /// Returns at once; the outcome arrives later as this window or a message box.
        /// </summary>
        public void Check()
        {
            Refresh();
        }

        private void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            // Hides the prompt first; the progress window appears once the library reports the
            // download has started.
            Hide();

            this.InstallSoftware();
        }

        /// <summary>
        /// Needs Update from Show; progress and completion arrive through the download events
        /// rather than from this await.
        /// </summary>
        private async void InstallSoftware()
        {
            if (Update == null)
            {
                return;
            }

            await sparkle.InitAndBeginDownload(Update);
        }

        private void SparkleUpdateStartedDownloading(NetSparkleUpdater.AppCastItem update, string path)
        {
            if (update == null)
            {
                return;
            }

            if (path == null)
            {
                return;
            }

            // Stores the path on the UI thread and opens the progress window at zero.
            this.MainThreadContext.Send(delegate (object state)
            {
                Path = path;

                Progress.Begin("Software Update", "Downloading update...");
            }, null);
        }

        private void SparkleUpdateDownloadMadeProgress(object sender, NetSparkleUpdater.AppCastItem update, NetSparkleUpdater.Events.ItemDownloadProgressEventArgs e)
        {
            this.MainThreadContext.Send(delegate (object state)
            {
                // The library reports 0 to 100; 45 becomes 0.45, and Progress.Update turns 97 and
                // above into a full bar.
                Progress.Update(e.ProgressPercentage / 100.0);
            }, null);
        }

        private void SparkleUpdateFinishedDownloading(NetSparkleUpdater.AppCastItem update, string path)
        {
            // Fills the bar and swaps Cancel for Install, so the user chooses when to install.
            this.MainThreadContext.Send(delegate (object state)
            {
                this.Progress.Slider.Value = 1.0;
                this.Progress.Blurb.Content = "Download complete!";
                this.Progress.CancelButton.Visibility = System.Windows.Visibility.Hidden;
                this.Progress.InstallButton.Visibility = System.Windows.Visibility.Visible;
                this.Progress.Show();
            }, null);
        }

        private void SparkleUpdateDownloadError(NetSparkleUpdater.AppCastItem update, string path, Exception exception)
        {
            this.MainThreadContext.Send(delegate (object state)
            {
                Progress.End();

                System.Windows.MessageBox.Show("There was a problem downloading the latest software update. Please try again later.", "Software Update Download Error", MessageBoxButton.OK);
            }, null);
        }

        /// <summary>
        /// Shuts the app down when the library raises CloseApplication.
        /// </summary>
        private void SparkleUpdateBounceApplication()
        {
            Application.Current.Shutdown();
        }

        private void CancelSoftwareUpdate()
        {
            sparkle.CancelFileDownload();
            Progress.End();
        }

        /// <summary>
        /// Uses the Update and Path recorded earlier, then hides the progress window.
        /// </summary>
        private void InstallSoftwareUpdate()
        {
            sparkle.InstallUpdate(Update, Path);
            Progress.End();
        }

        /// <summary>
        /// Closing is cancelled and the window hidden, so this instance can be shown again.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true;

            Hide();
        }
    }
}
