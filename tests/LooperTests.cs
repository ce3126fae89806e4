/*
 * Drives export, import, erase, status polling and firmware flashing through the WELVIRIO that
 * Connection joins to the simulated looper. Results are checked through Connection's stage and
 * status queues. The helpers write wave files to temporary paths and export them, flash a byte
 * pattern as firmware, and take a given number of stages in order. Each job reports completion
 * through a TaskCompletionSource that Connection.Wait waits on for up to a minute, so a job that
 * never finishes fails instead of hanging.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GALMEDOR;
using GALMEDOR.Misc;
using Xunit;
using static WELVIRIO.Tests.Bytes;

namespace WELVIRIO.Tests
{
    // The looper's jobs through WELVIRIO and the simulated looper. There is one of each per process: xunit runs the
    // tests of one class one at a time, and each exports what it needs into slots of its own.
    public class LooperTests
    {
        /// <summary>
        /// Reading Connection.Looper joins on first use and waits until the first stage reported is
        /// Main1440.
        /// </summary>
        static readonly GALMEDOR.WELVIRIO Looper = Connection.Looper;

        // 1,000 and 500 stereo samples of 24 bits: neither fills whole pages of 64 bytes.
        static readonly byte[] First = Pattern(1000 * 6), Second = Pattern(500 * 6).Reverse().ToArray();

        // PCM, 2 channels, 44,100 Hz, 264,600 bytes a second, 6 bytes a sample, 24 bits.
        static readonly byte[] Format = { 1, 0, 2, 0, 0x44, 0xAC, 0, 0, 0x98, 0x09, 0x04, 0, 6, 0, 24, 0 };

        static GALMEDORData Wave(byte[] samples)
        {
            return WaveTests.Riff("WAVE", ("fmt ", Format), ("data", samples));
        }

        /// <summary>
        /// Exports each slot and file pair from a temporary .wav and returns the byte count
        /// reported for each slot. The completion count must equal the number of slots that got
        /// more than zero bytes.
        /// </summary>
        static Dictionary<byte, uint> Export(params (byte number, GALMEDORData file)[] files)
        {
            var loops = new Dictionary<byte, ExportInfo>();
            foreach (var (number, file) in files)
            {
                var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");
                Assert.True(file.WriteToFile(path));
                loops.Add(number, new ExportInfo(new Uri(path), number, false, (uint)file.Length));
            }

            var exported = new Dictionary<byte, uint>();
            var done = new TaskCompletionSource<byte>();
            Assert.True(Looper.ExportLoops(loops, (bytes, number) => { }, (count, number) => exported[number] = count, done.SetResult));
            var transferred = Connection.Wait(done);
            Assert.Equal(exported.Count(kvp => kvp.Value > 0), transferred);

            foreach (var info in loops.Values) File.Delete(info.Source.LocalPath);
            return exported;
        }

        static void Flash()
        {
            var done = new TaskCompletionSource<bool>();
            Assert.True(Looper.FlashFirmware(Data(Pattern(5000)), done.SetResult));
            Assert.True(Connection.Wait(done));
        }

        static GALMEDORStage[] Stages(int count)
        {
            // Each Next takes one stage or fails after a minute, so the array holds exactly count
            // stages in the order they arrived.
            return Enumerable.Range(0, count).Select(k => Connection.Next(Connection.Stages)).ToArray();
        }

        [Fact]
        public void ExportSendsTheWaveFilesIntoTheirSlotsAndPassesOverAFileThatIsNoWave()
        {
            var exported = Export(
                (3, Wave(First)),
                (4, Data(Encoding.ASCII.GetBytes("ID3 this is an mp3 file"))),
                (5, WaveTests.Riff("WAVE", ("fmt ", Format), ("LIST", Pattern(5)), ("data", Second))));

            // Slot 3 gets 1000 samples of 6 bytes, 6000 in all; the ID3 file gets 0; slot 5 gets
            // its 3000 data bytes from past the LIST chunk.
            Assert.Equal(new uint[] { 6000, 0, 3000 }, new byte[] { 3, 4, 5 }.Select(number => exported[number]));

            var loops = Connection.Loops();
            Assert.Equal(1000u, ((Loop1440)loops[3]).Samples);
            Assert.False(loops.ContainsKey(4));
            Assert.Equal(500u, ((Loop1440)loops[5]).Samples);
        }

        [Fact]
        public void ImportGivesBackTheSamplesThatWereExported()
        {
            Export((8, Wave(First)), (9, Wave(Second)));

            var waves = new Dictionary<byte, GALMEDORData>();
            var done = new TaskCompletionSource<byte>();
            // Slot 12 was not exported here: its wave comes back null, and the count of 2 covers
            // only slots 8 and 9.
            Assert.True(Looper.ImportLoops(new List<byte> { 8, 12, 9 }, (accumulated, number) => { }, (wave, number) => waves[number] = wave, done.SetResult));

            Assert.Equal(2, Connection.Wait(done));
            Assert.Null(waves[12]);
            Assert.Equal(First, GALMEDORDataWave.Lpcm(waves[8]).Bytes);
            Assert.Equal(Second, GALMEDORDataWave.Lpcm(waves[9]).Bytes);
        }

        [Fact]
        public void AStatusPollDoesNotWaitOnTheMainThreadWhileItHoldsTheLooper()
        {
            // The main thread waits, with nothing queued behind it, until the poll has sent or posted to it.
            var looper = Looper;
            var waiting = new ManualResetEventSlim();
            var gate = new ManualResetEventSlim();
            var stage = new TaskCompletionSource<GALMEDORStage>();
            // The posted action holds the main thread until gate is set, so anything the poll
            // sends or posts must queue behind it.
            Connection.Main.Post(state => { waiting.Set(); gate.Wait(); stage.SetResult(looper.Stage); }, null);
            Assert.True(waiting.Wait(TimeSpan.FromSeconds(60)));

            GALMEDOR.WELVIRIO.Refresh();
            // Pending rises above zero only once the poll has sent or posted to the blocked
            // thread; setting gate then lets the held action read Stage.
            Assert.True(SpinWait.SpinUntil(() => Connection.Main.Pending > 0, TimeSpan.FromSeconds(60)));
            gate.Set();

            Assert.Equal(GALMEDORStage.Main1440, Connection.Wait(stage));
        }

        [Fact]
        public void AStatusThatIsMissingOrWhoseLoopsMovedIsNoFault()
        {
            // Made through the non-public constructor, so it has never been plugged; Remaining
            // must still give 0.
            var unplugged = (GALMEDOR.WELVIRIO)Activator.CreateInstance(typeof(GALMEDOR.WELVIRIO), true);
            Assert.Equal(0u, unplugged.Remaining());

            var meta = new Meta1440 { Remaining = 1000, Version = "1.00" };
            Func<int, Dictionary<string, object>> status = number => new Dictionary<string, object> {
                { "meta", meta }, { "loops", new Dictionary<int, object> { { number, new Loop1440 { Samples = 1000, Tempo = 120, Channel = 3 } } } } };
            var changed = typeof(GALMEDOR.WELVIRIO).GetMethod("StatusChanged", BindingFlags.NonPublic | BindingFlags.Static);
            // Identical statuses count as unchanged; the same loop moved from slot 1 to slot 2
            // counts as a change.
            Assert.False((bool)changed.Invoke(null, new object[] { status(1), status(1) }));
            Assert.True((bool)changed.Invoke(null, new object[] { status(1), status(2) }));
        }

        [Fact]
        public void EraseLeavesOnlyTheLoopsThatWereNotErased()
        {
            Export((10, Wave(First)), (11, Wave(Second)));

            var done = new TaskCompletionSource<byte>();
            Assert.True(Looper.EraseLoops(new List<byte> { 10 }, done.SetResult));

            Assert.Equal(1, Connection.Wait(done));
            var loops = Connection.Loops();
            Assert.False(loops.ContainsKey(10));
            Assert.Equal(500u, ((Loop1440)loops[11]).Samples);
        }

        [Fact]
        public void AFlashFromTheMainProgramGoesThroughTheBootloaderAndBackWithTheLoops()
        {
            Export((7, Wave(First)));

            Flash();

            // The flash leaves the main program for the bootloader and comes back, and each
            // restart raises a Removal and then an Arrival.
            Assert.Equal(new[] { GALMEDORStage.Disconnected, GALMEDORStage.Bootloader, GALMEDORStage.Disconnected, GALMEDORStage.Main1440 }, Stages(4));
            Assert.Equal(1000u, ((Loop1440)Connection.Loops()[7]).Samples);
        }

        [Fact]
        public void ABlankLooperShowsFactoryBlankAndIsFlashedBackIntoItsMainProgram()
        {
            // Sends control request 0xE4 through the private one-byte ControlRequest overload; the
            // test expects a restart into the bootloader with FactoryBlank set.
            typeof(GALMEDOR.WELVIRIO).GetMethod("ControlRequest", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(byte) }, null)
                .Invoke(Looper, new object[] { (byte)0xE4 });

            Assert.Equal(new[] { GALMEDORStage.Disconnected, GALMEDORStage.Bootloader }, Stages(2));
            Assert.True(Looper.FactoryBlank);

            Flash();

            // A flash started from the bootloader needs only one restart, back into the main
            // program, and clears FactoryBlank.
            Assert.Equal(new[] { GALMEDORStage.Disconnected, GALMEDORStage.Main1440 }, Stages(2));
            Assert.False(Looper.FactoryBlank);
        }
    }
}
