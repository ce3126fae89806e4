/*
 * Checks GALMEDORDataWave in both directions. Wave wraps raw samples in a RIFF header, and the
 * test reads its fields back one by one. Lpcm pulls the data chunk out of a RIFF file, skipping
 * other chunks, and returns null for anything that is not a wave with data. Riff builds such files
 * chunk by chunk and is also used by LooperTests.
 */
using System.IO;
using System.Text;
using GALMEDOR.Misc;
using Xunit;
using static WELVIRIO.Tests.Bytes;

namespace WELVIRIO.Tests
{
    public class WaveTests
    {
        static string Id(BinaryReader reader) => Encoding.ASCII.GetString(reader.ReadBytes(4));

        [Fact]
        public void AnImportedLoopBecomesAStereo24BitWaveThatLpcmReadsBack()
        {
            var pcm = Data(Pattern(4 * 6));

            var wave = GALMEDORDataWave.Wave(pcm, GALMEDORChannelConfig.Stereo);

            var reader = wave.Reader;
            Assert.Equal("RIFF", Id(reader));
            // The RIFF size counts everything after its own eight bytes of id and size.
            Assert.Equal((uint)(wave.Length - 8), reader.ReadUInt32());
            Assert.Equal("WAVE", Id(reader));
            Assert.Equal("fmt ", Id(reader));
            Assert.Equal(16u, reader.ReadUInt32());
            Assert.Equal(1, reader.ReadUInt16());
            Assert.Equal(2, reader.ReadUInt16());
            Assert.Equal(44100u, reader.ReadUInt32());
            // The byte rate is 44100 samples a second times 6 bytes a sample.
            Assert.Equal(44100u * 6, reader.ReadUInt32());
            Assert.Equal(6, reader.ReadUInt16());
            Assert.Equal(24, reader.ReadUInt16());
            Assert.Equal("data", Id(reader));
            Assert.Equal((uint)pcm.Length, reader.ReadUInt32());
            Assert.Equal(pcm.Bytes, GALMEDORDataWave.Lpcm(wave).Bytes);
        }

        internal static GALMEDORData Riff(string form, params (string id, byte[] body)[] chunks)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            writer.Write(0u);
            writer.Write(Encoding.ASCII.GetBytes(form));
            foreach (var (id, body) in chunks)
            {
                writer.Write(Encoding.ASCII.GetBytes(id));
                writer.Write((uint)body.Length);
                writer.Write(body);
                // An odd-length body gets one pad byte so the next chunk starts at an even offset,
                // while the size field keeps the unpadded length.
                if (body.Length % 2 == 1) writer.Write((byte)0);
            }
            return Data(stream.ToArray());
        }

        [Fact]
        public void LpcmWalksPastOtherChunksAndRefusesWhatIsNoWave()
        {
            var samples = Pattern(12);

            var converted = Riff("WAVE", ("fmt ", new byte[16]), ("LIST", Pattern(5)), ("data", samples));
            Assert.Equal(samples, GALMEDORDataWave.Lpcm(converted).Bytes);

            Assert.Null(GALMEDORDataWave.Lpcm(Riff("AVI ", ("data", samples))));
            // A wave with a fmt chunk but no data chunk gives null.
            Assert.Null(GALMEDORDataWave.Lpcm(Riff("WAVE", ("fmt ", new byte[16]))));
            Assert.Null(GALMEDORDataWave.Lpcm(Data(Encoding.ASCII.GetBytes("ID3 this is an mp3 file"))));
        }
    }
}
