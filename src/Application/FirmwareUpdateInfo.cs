using System.Collections.Generic;

namespace GALMEDOR
{
    // One entry of the firmware manifest, a JSON array whose last entry is the newest firmware.
    public class FirmwareUpdateInfo
    {
        /// <summary>
        /// version is parsed by FirmwareVersion.Version(string); size and hash are checked against
        /// the firmware file.
        /// </summary>
        public string version ;
        public string name ;
        public int size ;
        public string hash ;
        public List<string> changes ;
    }
}
