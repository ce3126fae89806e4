/*
 * Checks the firmware update pieces. It reads a JSON manifest into FirmwareUpdateInfo entries with
 * Json.NET and parses version strings into a major number, a minor number and a maintenance
 * letter. It orders versions with IsUpToDate and builds the firmware file's address from the
 * manifest's address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GALMEDOR;
using GALMEDOR.Misc;
using Newtonsoft.Json;
using Xunit;

namespace WELVIRIO.Tests
{
    public class FirmwareTests
    {
        [Fact]
        public void TheManifestsLastEntryIsTheUpdateForAnOlderLooper()
        {
            var contents = @"[
                { ""version"": ""1.01"", ""name"": ""1440-1.01.bin"", ""size"": 1000, ""hash"": ""aa"", ""changes"": [ ""First."" ] },
                { ""version"": ""1.02b"", ""name"": ""1440-1.02b.bin"", ""size"": 2048, ""hash"": ""900150983cd24fb0d6963f7d28e17f72"", ""changes"": [ ""Faster export."", ""Fixes."" ] }
            ]";

            // Last() takes the final array entry, here 1.02b, as the update to compare against.
            var info = JsonConvert.DeserializeObject<List<FirmwareUpdateInfo>>(contents).Last();

            Assert.Equal("1440-1.02b.bin", info.name);
            Assert.Equal(2048, info.size);
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", info.hash);
            Assert.Equal(new[] { "Faster export.", "Fixes." }, info.changes);
            // Against 1.02b, a looper at 1.00 has the lower minor, 0 against 2, so it is not up to
            // date.
            Assert.False(FirmwareVersion.Version("1.00").IsUpToDate(FirmwareVersion.Version(info.version)));
        }

        [Fact]
        public void VersionsParseAndCompareByMajorMinorAndMaintenance()
        {
            var version = FirmwareVersion.Version("1.02b");
            Assert.Equal((1, 2, 'b'), (version.Major, version.Minor, version.Maintenance));
            Assert.Equal('\0', FirmwareVersion.Version("12.30").Maintenance);

            Assert.True(FirmwareVersion.Version("1.02").IsUpToDate(FirmwareVersion.Version("1.02")));
            Assert.False(FirmwareVersion.Version("1.02").IsUpToDate(FirmwareVersion.Version("1.02b")));
            // With the same major and minor, the letters decide: c comes after b.
            Assert.True(FirmwareVersion.Version("1.02c").IsUpToDate(FirmwareVersion.Version("1.02b")));
            Assert.False(FirmwareVersion.Version("1.09").IsUpToDate(FirmwareVersion.Version("1.10")));
            // A higher major wins whatever the minor and letter, so 2.00 is ahead of 1.99z.
            Assert.True(FirmwareVersion.Version("2.00").IsUpToDate(FirmwareVersion.Version("1.99z")));
            Assert.False(FirmwareVersion.Version("1.99").IsUpToDate(FirmwareVersion.Version("2.00")));
            Assert.False(FirmwareVersion.Version("1.02").IsUpToDate(null));

            // A single minor digit, four null characters and a null string all give null instead
            // of a version.
            Assert.Null(FirmwareVersion.Version("1.2"));
            Assert.Null(FirmwareVersion.Version("\0\0\0\0"));
            Assert.Null(FirmwareVersion.Version(null));
        }

        [Fact]
        public void TheFirmwareIsFetchedBesideTheManifest()
        {
            var manifest = new Uri("https://firmware.example/assets/1440/firmware/_.json");

            // Only the last path segment, the manifest's file name, is replaced; scheme, host and
            // folders stay as they are.
            Assert.Equal(new Uri("https://firmware.example/assets/1440/firmware/1440-1.02b.bin"), manifest.URLByReplacingLastPathComponent("1440-1.02b.bin"));
        }
    }
}
