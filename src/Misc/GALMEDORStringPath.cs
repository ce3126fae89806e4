/*
 * Adds string extensions that split and trim slash-separated paths, returning null for null input.
 * PathExtension builds on LastPathComponent, and only StringByDeletingLastPathComponent also
 * recognises backslashes, falling back to them when the path has no forward slash.
 */
using System;
using System.Linq;

namespace GALMEDOR.Misc
{
    public static class GALMEDORStringPath
    {
        public static String PathExtension(this string path)
        {
            if (path == null)
            {
                return null;
            }

            var lastPath = path.LastPathComponent();

            if (lastPath == null)
            {
                return null;
            }

            // Every dot splits, so "dir/song.tar.gz" gives "gz", a name without a dot gives the
            // empty string, and ".bashrc" gives "bashrc".
            var components = lastPath.Split('.');

            if (components == null || components.Length == 0)
            {
                return null;
            }

            if (components.Length == 1)
            {
                return "";
            }

            var extension = components.Last();

            if (extension == null)
            {
                return null;
            }

            return extension;
        }

        public static String StringByDeletingPathExtension(this string path)
        {
            if (path == null)
            {
                return null;
            }

            var lastSlash = path.LastIndexOf('/');
            var lastDot = path.LastIndexOf('.');

            // A dot at or before the last slash lies in a directory name, as in "a.b/c", so the
            // path is returned unchanged.
            if (lastDot <= lastSlash)
            {
                return path;
            }

            // A dot directly after the slash, or leading a path with no slash, starts a hidden
            // name such as "dir/.bashrc", which keeps its dot; otherwise "dir/f.wav" becomes
            // "dir/f".
            if (lastDot - lastSlash == 1)
            {
                return path;
            }

            var splice = path.Substring(0, lastDot);

            if (splice == null)
            {
                return null;
            }

            return splice;
        }

        public static String LastPathComponent(this string path)
        {
            if (path == null)
            {
                return null;
            }

            var parts = path.Split('/');

            if (parts == null || parts.Length == 0)
            {
                return null;
            }

            var last = parts.Last();

            if (last == null)
            {
                return null;
            }

            return last;
        }

        public static String StringByDeletingLastPathComponent(this string path)
        {
            if (path == null)
            {
                return null;
            }

            var lastSlash = path.LastIndexOf('/');

            if (lastSlash < 0)
            {
                lastSlash = path.LastIndexOf('\\');

                if (lastSlash < 0)
                {
                    return null;
                }
            }

            // Drops the final separator and what follows: "a/b/c" gives "a/b" and "C:\x\y.wav"
            // gives "C:\x"; a path with no separator at all gives null.
            var substring = path.Substring(0, lastSlash);

            if (substring == null)
            {
                return null;
            }

            return substring;
        }
    }
}
