using System;

namespace GALMEDOR.Misc
{
    
    public static class GALMEDORUriLastPathComponent
    {
        public static String PathExtension(this Uri url)
        {
            if (url == null)
            {
                return null;
            }

            var path = url.AbsolutePath;

            if (path == null)
            {
                return null;
            }

            var pathExtension = path.PathExtension();

            if (pathExtension == null)
            {
                return null;
            }

            return pathExtension;
        }

        public static String LastPathComponent(this Uri url)
        {
            if (url == null)
            {
                return null;
            }

            var path = url.AbsolutePath;

            if (path == null)
            {
                return null;
            }

            var lastPathComponent = path.LastPathComponent();

            if (lastPathComponent == null)
            {
                return null;
            }

            return lastPathComponent;
        }

        public static Uri URLByReplacingLastPathComponent(this Uri url, string suffix)
        {
            if (url == null || suffix == null)
            {
                return null;
            }

            var path = url.ToString();

            if (path == null)
            {
                return null;
            }

            var deleted = path.StringByDeletingLastPathComponent();

            if (deleted == null)
            {
                return null;
            }

            var subpath = $"{deleted}/{suffix}";

            if (subpath == null)
            {
                return null;
            }

            // The Uri constructor throws UriFormatException if the joined text is not a valid URI.
            return new System.Uri(subpath);
        }
    }
}
