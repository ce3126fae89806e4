/*
 * Describes the audio formats the program accepts and converts any of them to a WAV file by
 * running a bundled ffmpeg executable. SupportedFormats and SupportedFormatsFilter are built on
 * first read and cached in static fields, the filter being derived from the format list.
 * ConvertAudioFile writes to a fresh file in the temp folder and hands back its path, leaving that
 * file for the caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace GALMEDOR.Misc
{
    public static class Wave
    {
        private static List<string> CachedFormats;

        public static List<string> SupportedFormats
        {
            get
            {
                if (CachedFormats != null)
                {
                    return CachedFormats;
                }

                var temporary = new List<string>();

                foreach (var item in new List<string>() { "wav", "aif", "aiff", "mp3", "m4a", "aac", "ac3", "flac", "ogg", "oga", "au", "caf", "wma" })
                {
                    temporary.Add(item);
                }

                return CachedFormats = temporary;
            }
        }

        private static string CachedFilter;

        public static string SupportedFormatsFilter
        {
            get
            {
                if (CachedFilter != null)
                {
                    return CachedFilter;
                }

                var withStars = "";

                if (withStars == null)
                {
                    return null;
                }

                var extensions = SupportedFormats;
                
                if (extensions == null)
                {
                    return null;
                }

                var first = true;

                foreach (var item in extensions)
                {
                    withStars += first ? "*." + item : ";*." + item;
                    first = false;
                }

                // Follows the file-dialog filter form of a description and a pattern list split by
                // a pipe, e.g. "Audio files (*.wav;*.aif;...)|*.wav;*.aif;...".
                var thefilter = $"Audio files ({withStars})|{withStars}";

                if (thefilter == null)
                {
                    return null;
                }

                return CachedFilter = thefilter;
            }

        }


        public static string ConvertAudioFile(string input)
        {
            // Input must not be null, since its length is read before any other check.
            if (input.Length <= 0)
            {
                return null;
            }

            if (!File.Exists(input))
            {
                return null;
            }

            // Requires the path to contain a forward slash or backslash; a bare file name gives
            // null.
            if (input.StringByDeletingLastPathComponent() == null)
            {
                return null;
            }

            if (input.PathExtension() == null)
            {
                return null;
            }

            // A new GUID names each output, so separate conversions do not collide in the temp
            // folder.
            var output = $"{Path.GetTempPath()}{Guid.NewGuid()}.wav";

            if (output == null)
            {
                return null;
            }

            var ffmpeg = Environment.Is64BitOperatingSystem ? "ffmpeg\\64bit\\ffmpeg.exe" : "ffmpeg\\32bit\\ffmpeg.exe";

            if (ffmpeg == null)
            {
                return null;
            }
            
            // Asks ffmpeg to overwrite (-y) and write 44.1 kHz, 24-bit little-endian PCM in two
            // channels, whatever the source; both paths are quoted to allow spaces.
            var preset = $"-i \"{input}\" -y -f wav -ar 44100 -c:a pcm_s24le -ac 2 \"{output}\"";

            if (preset == null)
            {
                return null;
            }
            
            try
            {
                using (Process process = new Process())
                {
                    ProcessStartInfo processstartinfo = new ProcessStartInfo();

                    if (processstartinfo == null)
                    {
                        return null;
                    }
                    
                    processstartinfo.UseShellExecute = true;
                    processstartinfo.RedirectStandardOutput = false;
                    processstartinfo.RedirectStandardError = false;
                    processstartinfo.WindowStyle = ProcessWindowStyle.Hidden;
                    processstartinfo.FileName = ffmpeg;
                    processstartinfo.Arguments = preset;

                    process.StartInfo = processstartinfo;

                    if (!process.Start())
                    {
                        return null;
                    }

                    // Blocks the calling thread until ffmpeg exits.
                    process.WaitForExit();

                    // Success is judged only by the output file existing; ffmpeg's exit code is
                    // not read.
                    if (!File.Exists(output))
                    {
                        return null;
                    }
                    
                    return output;
                }
            }
            catch (Exception e)
            {
                // Any exception, such as the executable not being found, turns into null.
                return null;
            }
        }
    }
}
