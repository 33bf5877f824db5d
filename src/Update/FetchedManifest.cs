using System;
using System.Security.Cryptography;
using BrataDex.Configuration;
using BrataDex.Diagnostics;

namespace BrataDex.Update
{
    // A manifest exactly as fetched, together with the source it came from and the address it was
    // finally read from.
    internal sealed class FetchedManifest
    {
        public FetchedManifest(UpdateSource source, byte[] bytes, Uri effectiveUri)
        {
            Source = source;
            Bytes = bytes;
            EffectiveUri = effectiveUri;
        }

        public UpdateSource Source { get; private set; }
        public byte[] Bytes { get; private set; }
        public Uri EffectiveUri { get; private set; }

        // Where the file a manifest names can be read from: for a web source relative to the
        // manifest's own address, otherwise beside the manifest in its source.
        public string FileLocation(string fileName)
        {
            if (Source.IsWeb)
            {
                // Resolving against the address finally read, after redirects, keeps the file
                // beside the manifest that was actually served; the configured address is used
                // only when that is null.
                return new Uri(EffectiveUri ?? Source.ManifestUri, fileName).AbsoluteUri;
            }
            return Source.Sibling(fileName);
        }
    }
}
