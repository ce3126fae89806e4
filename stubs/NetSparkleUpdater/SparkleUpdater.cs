// Stand-in for NetSparkleUpdater's SparkleUpdater: downloads the appcast (an RSS file of <item>s) and answers with the
// items newer than the running program, downloads an item's installer with progress, and starts it.
// It checks no signature of the appcast or of the download: the DSAChecker it is given only keeps its arguments.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Events;
using NetSparkleUpdater.SignatureVerifiers;

namespace NetSparkleUpdater
{
    public class SparkleUpdater
    {
        private readonly string AppcastUrl;
        private readonly DSAChecker Checker;
        private WebClient Download;
        private bool Cancelled;

        public object UIFactory { get; set; }
        public SecurityProtocolType SecurityProtocolType { get; set; }

        public event Action<AppCastItem, string> DownloadStarted;
        public event Action<AppCastItem, string> DownloadFinished;
        public event Action<AppCastItem, string, Exception> DownloadHadError;
        public event Action<object, AppCastItem, ItemDownloadProgressEventArgs> DownloadMadeProgress;
        public event Action CloseApplication;

        public SparkleUpdater(string appcastUrl, DSAChecker checker)
        {
            AppcastUrl = appcastUrl;
            Checker = checker;
            SecurityProtocolType = ServicePointManager.SecurityProtocol;
        }

        public void StartLoop(bool doInitialCheck)
        {
            // With no UI factory and no listener there is no one to tell of an update found in the background:
            // the program checks when it asks to, through CheckForUpdatesQuietly, so there is no loop to start.
        }

        public Task<UpdateInfo> CheckForUpdatesQuietly()
        {
            return Task.Run(() =>
            {
                try
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType;

                    string appcast;
                    using (WebClient client = new WebClient())
                        appcast = client.DownloadString(AppcastUrl);

                    Version current = Assembly.GetExecutingAssembly().GetName().Version;
                    List<AppCastItem> updates = new List<AppCastItem>();

                    foreach (XElement item in XDocument.Parse(appcast).Descendants("item"))
                    {
                        XElement enclosure = item.Element("enclosure");
                        XElement description = item.Element("description");
                        XAttribute version = enclosure == null ? null : enclosure.Attributes().FirstOrDefault(a => a.Name.LocalName == "version");
                        Version parsed;

                        if (version == null || !Version.TryParse(version.Value, out parsed) || parsed <= current)
                            continue;

                        updates.Add(new AppCastItem
                        {
                            Version = version.Value,
                            Description = description == null ? "" : description.HasElements ? string.Concat(description.Nodes()) : description.Value,
                            DownloadLink = (string)enclosure.Attribute("url")
                        });
                    }

                    updates = updates.OrderByDescending(update => Version.Parse(update.Version)).ToList();

                    return new UpdateInfo(updates.Count > 0 ? UpdateStatus.UpdateAvailable : UpdateStatus.UpdateNotAvailable, updates);
                }
                catch (Exception)
                {
                    return new UpdateInfo(UpdateStatus.CouldNotDetermine, new List<AppCastItem>());
                }
            });
        }

        public async Task InitAndBeginDownload(AppCastItem item)
        {
            string path = null;

            try
            {
                path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + "-" + Path.GetFileName(new Uri(item.DownloadLink).LocalPath));

                using (WebClient client = new WebClient())
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType;
                    client.DownloadProgressChanged += (sender, e) =>
                    {
                        Action<object, AppCastItem, ItemDownloadProgressEventArgs> progress = DownloadMadeProgress;
                        if (progress != null) progress(this, item, new ItemDownloadProgressEventArgs(e.ProgressPercentage));
                    };
                    Download = client;
                    Cancelled = false;

                    Action<AppCastItem, string> started = DownloadStarted;
                    if (started != null) started(item, path);

                    await client.DownloadFileTaskAsync(new Uri(item.DownloadLink), path);
                }
            }
            catch (Exception exception)
            {
                if (path != null) File.Delete(path);

                Action<AppCastItem, string, Exception> error = DownloadHadError;
                if (!Cancelled && error != null) error(item, path, exception);
                return;
            }
            finally
            {
                Download = null;
            }

            Action<AppCastItem, string> finished = DownloadFinished;
            if (finished != null) finished(item, path);
        }

        public void CancelFileDownload()
        {
            WebClient download = Download;

            Cancelled = true;
            if (download != null) download.CancelAsync();
        }

        public void InstallUpdate(AppCastItem item, string path)
        {
            if (item == null || path == null || !File.Exists(path))
                return;

            // This stub starts the downloaded file directly and then raises CloseApplication. The
            // library instead writes and runs a script that waits for the program to exit before
            // it starts the installer.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });

            Action close = CloseApplication;
            if (close != null) close();
        }
    }
}
