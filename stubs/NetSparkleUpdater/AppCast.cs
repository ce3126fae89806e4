// Stand-in for the NetSparkleUpdater library, which no registry here serves: the appcast's items, the answer to a
// check, the enums, the download-progress arguments and the signature checker that SoftwareUpdater.xaml.cs uses.
using System;
using System.Collections.Generic;

namespace NetSparkleUpdater
{
    public class AppCastItem
    {
        public string Version { get; set; }
        public string Description { get; set; }
        public string DownloadLink { get; set; }
    }

    public class UpdateInfo
    {
        public Enums.UpdateStatus Status { get; private set; }
        public List<AppCastItem> Updates { get; private set; }

        public UpdateInfo(Enums.UpdateStatus status, List<AppCastItem> updates)
        {
            Status = status;
            Updates = updates;
        }
    }
}

namespace NetSparkleUpdater.Enums
{
    public enum UpdateStatus
    {
        UpdateAvailable,
        UpdateNotAvailable,
        CouldNotDetermine
    }

    public enum SecurityMode
    {
        Strict
    }
}

namespace NetSparkleUpdater.Events
{
    public class ItemDownloadProgressEventArgs : EventArgs
    {
        public int ProgressPercentage { get; private set; }

        public ItemDownloadProgressEventArgs(int progressPercentage)
        {
            ProgressPercentage = progressPercentage;
        }
    }
}

namespace NetSparkleUpdater.SignatureVerifiers
{
    // This stand-in checks no signature: the checker only keeps what it is given.
    public class DSAChecker
    {
        public Enums.SecurityMode Mode { get; private set; }
        public string PublicKey { get; private set; }
        public string PublicKeyFile { get; private set; }

        public DSAChecker(Enums.SecurityMode mode, string publicKey, string publicKeyFile)
        {
            Mode = mode;
            PublicKey = publicKey;
            PublicKeyFile = publicKeyFile;
        }
    }
}
