using System;
using System.Drawing;
using System.Reflection;

namespace BrataDex.Branding
{
    /// <summary>
    /// Loads the brand resources embedded from <c>assets/</c>.
    /// </summary>
    internal static class BrandAssets
    {
        private const string IconResource = "BrataDex.Resources.bratadex.ico";
        private const string MarkResource = "BrataDex.Resources.bratadex-mark.png";

        /// <summary>The dialog icon; <c>null</c> when the resource is missing.</summary>
        public static Icon LoadWindowIcon()
        {
            try
            {
                using (System.IO.Stream stream = OpenResource(IconResource))
                {
                    return stream == null ? null : new Icon(stream);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>The brand mark for the dialog header; <c>null</c> when missing.</summary>
        public static Image LoadMark()
        {
            try
            {
                using (System.IO.Stream stream = OpenResource(MarkResource))
                {
                    if (stream == null)
                    {
                        return null;
                    }

                    // The image is copied into a new Bitmap because an image from FromStream needs
                    // its stream kept open, and this stream is disposed on return.
                    using (Image decoded = Image.FromStream(stream))
                    {
                        return new Bitmap(decoded);
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>The product version text shown as a tertiary header label.</summary>
        public static string VersionText()
        {
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            return "Version " + version.Major + "." + version.Minor + "." + version.Build;
        }

        private static System.IO.Stream OpenResource(string name)
        {
            return Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        }
    }
}
