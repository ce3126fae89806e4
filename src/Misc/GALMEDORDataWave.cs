/*
 * Wraps raw PCM in a fixed 44-byte RIFF/WAVE header and pulls the PCM back out of a WAVE file.
 * Wave writes one header, with format tag 1, 44,100 Hz, 24 bits per sample and the channel count
 * taken from the config, and then appends the samples. Lpcm checks only the RIFF and WAVE tags,
 * then walks the chunks from byte 12 until it meets the data chunk and returns that chunk's bytes
 * through SubdataWithRange. Both give null on null input, and Lpcm also gives null for a short or
 * non-WAVE file or one with no data chunk.
 */
using System;
using System.Text;

namespace GALMEDOR.Misc
{
    // The looper's audio: interleaved 24-bit little-endian PCM at 44,100 Hz.
    public static class GALMEDORDataWave
    {
        private const int SAMPLERATE = 44100;
        private const int BITSPERSAMPLE = 24;
        private const int HEADERSIZE = 44;

        public static GALMEDORData Wave(GALMEDORData pcm, GALMEDORChannelConfig channels)
        {
            if (pcm == null)
            {
                return null;
            }

            var wave = new GALMEDORData(HEADERSIZE + pcm.Length, GALMEDORData.DataAllocationStyle.Length);
            // Bytes per sample frame. The config's numeric value serves as the channel count here
            // and in the header, so stereo gives 2 × 24 / 8 = 6.
            var blockAlign = (int)channels * BITSPERSAMPLE / 8;

            using (var writer = wave.Writer)
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                // The RIFF size counts everything after this field, 44 − 8 = 36 header bytes plus
                // the PCM, so 6,000 PCM bytes give 6,036.
                writer.Write((uint)(HEADERSIZE - 8 + pcm.Length));
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                // 16 is the size of the fmt chunk's body, and the 1 written next is the PCM format
                // tag.
                writer.Write((uint)16);
                writer.Write((ushort)1);
                writer.Write((ushort)channels);
                writer.Write((uint)SAMPLERATE);
                // The byte rate is rate × frame size, so stereo gives 44,100 × 6 = 264,600.
                writer.Write((uint)(SAMPLERATE * blockAlign));
                writer.Write((ushort)blockAlign);
                writer.Write((ushort)BITSPERSAMPLE);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write((uint)pcm.Length);
                writer.Write(pcm.Bytes, 0, pcm.Length);
            }

            return wave;
        }

        public static GALMEDORData Lpcm(GALMEDORData wave)
        {
            // Twelve bytes is the least that holds the RIFF tag, the size and the WAVE tag read
            // below.
            if (wave == null || wave.Length < 12)
            {
                return null;
            }

            var reader = wave.Reader;

            if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "RIFF")
            {
                return null;
            }

            // The declared RIFF size is skipped, and the chunk walk is bounded by the real length
            // instead.
            reader.ReadUInt32();

            if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "WAVE")
            {
                return null;
            }

            long offset = 12;

            while (offset + 8 <= wave.Length)
            {
                // Seeking to each chunk's own offset keeps the reads aligned, whatever was read
                // before.
                reader.BaseStream.Position = offset;

                var id = Encoding.ASCII.GetString(reader.ReadBytes(4));
                var size = reader.ReadUInt32();

                offset += 8;

                if (id == "data")
                {
                    // The length is clipped to the bytes actually present, so a data chunk that
                    // claims more than the file holds yields only what is there.
                    return wave.SubdataWithRange(GALMEDORRange.Range((uint)offset, (uint)Math.Min(size, wave.Length - offset)));
                }

                // Chunks are padded to an even size, so an odd size skips one extra byte: a 7-byte
                // chunk advances 8.
                offset += size + (size % 2);
            }

            return null;
        }
    }
}
