/*
 * Checks GALMEDORData and its helpers against plain byte arrays. The tests read a reply field by
 * field, write a length followed by a SHA-256 digest, shrink and regrow Length, and round-trip a
 * file by path and by file Uri. They also compare the hex strings from SHA256, MD5 and MD5String.
 * Each test builds its input with Bytes.Data and Bytes.Pattern, and the file test removes its own
 * temporary folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using GALMEDOR;
using GALMEDOR.Misc;
using Xunit;
using static WELVIRIO.Tests.Bytes;

namespace WELVIRIO.Tests
{
    public class DataTests
    {
        [Fact]
        public void AnAckIsReadThroughReaderAndAFirmwareDigestIsWrittenThroughWriter()
        {
            // Eight bytes: four letters, 'A', a character read as a stage, the byte 7, and a
            // trailing zero that nothing reads.
            var reply = Data(Encoding.ASCII.GetBytes("HELOAp\u0007\0"));
            var reader = reply.Reader;
            Assert.Equal("HELO", new string(reader.ReadChars(4)));
            Assert.Equal('A', reader.ReadChar());
            Assert.Equal(GALMEDORStage.Main1440, (GALMEDORStage)reader.ReadChar());
            Assert.Equal(7, reader.ReadByte());

            var firmware = Data(Pattern(3000));
            var digest = GALMEDORDataChecksum.SHA256(firmware);
            // Allocated to the digest length plus four bytes for the uint length, so with
            // SHA-256's 32 bytes the result must be 36.
            var @base = new GALMEDORData(digest.Length + 4, GALMEDORData.DataAllocationStyle.Length);
            var writer = @base.Writer;
            writer.Write((uint)firmware.Length);
            writer.Write(digest.Bytes, 0, digest.Length);
            writer.Close();

            Assert.Equal(36, @base.Length);
            Assert.Equal(3000u, BitConverter.ToUInt32(@base.Bytes, 0));
            Assert.Equal(digest.Bytes, @base.Bytes.Skip(4).ToArray());
        }

        [Fact]
        public void BytesCutOffByLengthComeBackAsZeros()
        {
            var data = Data(Pattern(8));
            // Shrinking to 2 and growing back to 16 must not bring back bytes 2 to 7 of the
            // pattern: the assertion expects zeros from byte 2 on.
            data.Length = 2;
            data.Length = 16;

            Assert.Equal(Pattern(2).Concat(new byte[14]), data.Bytes);
        }

        [Fact]
        public void AFileIsWrittenAndReadBackByPathAndByFileAddress()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "Loop 1.wav");
            var data = Data(Pattern(100));

            Assert.True(data.WriteToFile(path));
            Assert.Equal(data.Bytes, GALMEDORData.DataWithContentsOfFile(path).Bytes);
            Assert.Equal(data.Bytes, GALMEDORData.DataWithContentsOfURL(new Uri(path)).Bytes);

            // A file under a folder that does not exist: both reads give null and the write
            // returns false.
            var missing = Path.Combine(folder, "missing", "Loop 2.wav");
            Assert.Null(GALMEDORData.DataWithContentsOfFile(missing));
            Assert.Null(GALMEDORData.DataWithContentsOfURL(new Uri(missing)));
            Assert.False(data.WriteToFile(missing));

            Directory.Delete(folder, true);
        }

        [Fact]
        public void DigestsMatchTheirKnownValuesAndBothMd5FormsAgree()
        {
            var abc = Data(Encoding.ASCII.GetBytes("abc"));

            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", GALMEDORDataChecksum.SHA256(abc).ToString());
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", GALMEDORDataChecksum.MD5(abc).ToString());
            Assert.Equal(GALMEDORDataChecksum.MD5(abc).ToString(), GALMEDORDataChecksum.MD5String(abc));
        }
    }
}
