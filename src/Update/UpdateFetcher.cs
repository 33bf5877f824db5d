/*
 * Fetches an update's manifest and program from a source that is either a local folder or a web
 * address, and turns every failure into an UpdateRefusedException with a short reason token. The
 * manifest path (FetchManifest, then FetchWeb or ReadFolderFile) ends in ReadCapped, which returns
 * at most ManifestMaxBytes in memory. The program path (DownloadProgram, then DownloadWeb or
 * CopyFolderFile) ends in CopyHashed, which writes the bytes to the target while counting and
 * hashing them against the signed manifest. Web requests share one setup in CreateRequest and one
 * check in CheckResponse, and web failures are mapped to reasons by Refuse and Classify.
 */
using System;
using System.IO;
using System.Net;
using BrataDex.Cli;
using BrataDex.Logging;
using BrataDex.Soap;

namespace BrataDex.Update {
    /// <summary>
    /// Where the update source's files are fetched from. One shape, two media:
    /// a folder is read where it lies, a web address over HTTP.
    /// <para>
    /// The program is checked against the size and SHA-256 the manifest
    /// (<see cref="SignedManifest"/>) says it has, while it comes down, not
    /// after, so a program that is not the one offered is never kept under the
    /// target name.
    /// </para>
    /// </summary>
    internal static class UpdateFetcher {
        /// <summary>
        /// The manifest cap is 16384 bytes for both media. It is checked against the declared
        /// length first and again while reading, so a source that lies about its length is still
        /// stopped.
        /// </summary>
        public const int ManifestMaxBytes = 16 * 1024;
        /// <summary>
        /// Thirty seconds, used both for getting a response and for each read from the response
        /// stream.
        /// </summary>
        const int TimeoutMilliseconds = 30 * 1000;


        /// <summary>The manifest a source offers, as it lies.</summary>
        public static FetchedManifest FetchManifest(UpdateSource source, Logger logger) {
            // The medium is chosen once per source, so the manifest and the program always come
            // from the same kind of place.
            if (source.IsWeb) {
                Uri effective;
                // The address after any redirects is kept with the manifest bytes. The folder case
                // below passes null because a file read has no redirect.
                byte[] bytes = FetchWeb(source.ManifestUri, source.IsHttps, ManifestMaxBytes, logger, out effective);
                return new FetchedManifest(source, bytes, effective);
            }
            // For a folder source, the location itself is opened as the manifest file.
            return new FetchedManifest(source, ReadFolderFile(source.Location, ManifestMaxBytes), null);
        }

        /// <summary>
        /// The program, down to <paramref name="target"/>, checked against the
        /// size and SHA-256 the manifest names as it does.
        /// </summary>
        public static void DownloadProgram(FetchedManifest fetched, SignedManifest manifest, string target, Logger logger) {
            // The file name from the signed manifest becomes a full location through the fetched
            // manifest. On the web that string must parse as an absolute address, or the Uri
            // constructor throws.
            string location = fetched.FileLocation(manifest.FileName);
            if (fetched.Source.IsWeb) {
                // The source's https flag becomes requireHttps, so the program download gets the
                // same redirect rule as the manifest.
                DownloadWeb(new Uri(location), fetched.Source.IsHttps, manifest, target, logger);
                return;
            }
            CopyFolderFile(location, manifest, target);
        }

        // --- web ---------------------------------------------------------

        static HttpWebRequest CreateRequest(Uri uri) {
            // The cast holds for http and https addresses, which WebRequest creates as
            // HttpWebRequest.
            var request = (HttpWebRequest) WebRequest.Create(uri);
            var proxy = WebRequest.DefaultWebProxy;

            request.Method = "GET";
            request.Timeout = TimeoutMilliseconds;
            request.ReadWriteTimeout = TimeoutMilliseconds;
            // No keep-alive, so each fetch opens and closes its own connection.
            request.KeepAlive = false;
            request.UserAgent = "bratadex/" + VersionReport.Text();
            // NoCacheNoStore makes the answer come from the server and keeps it out of the local
            // cache, so a stale copy is never hashed.
            request.CachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.NoCacheNoStore);
            // With no decompression, the bytes read are the bytes the server counted, so the
            // ContentLength comparisons in FetchWeb and DownloadWeb stay valid.
            request.AutomaticDecompression = DecompressionMethods.None;
            request.AllowAutoRedirect = true;
            // Up to five redirects are followed automatically; only the final address is judged,
            // in CheckResponse.
            request.MaximumAutomaticRedirections = 5;
            if (proxy != null) {
                // An authenticating system proxy is offered the logged-on user's credentials.
                proxy.Credentials = CredentialCache.DefaultCredentials;
                request.Proxy = proxy;
            }
            return request;
        }

        /// <summary>
        /// Runs before any body byte is read, so a refused answer never reaches ReadCapped or the
        /// target file.
        /// </summary>
        static void CheckResponse(HttpWebResponse response, bool requireHttps) {
            // An https address must end over https: the server may redirect,
            // but to an address that is secured as well.
            if (requireHttps && !string.Equals(response.ResponseUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) {
                throw new UpdateRefusedException("insecure-redirect",
                    "The https update address redirected to " + response.ResponseUri.AbsoluteUri);
            }
            // Only 200 is accepted. Any other status that reaches this point without a
            // WebException, such as 204, is refused with its code kept in HttpStatus.
            if (response.StatusCode != HttpStatusCode.OK) {
                throw new UpdateRefusedException("http-status",
                    "The update server answered HTTP " + (int) response.StatusCode + ".", (int) response.StatusCode, null);
            }
        }

        static byte[] FetchWeb(Uri uri, bool requireHttps, int maxBytes, Logger logger, out Uri effective) {
            // Called before every request, for the manifest and the program alike.
            TlsConfigurator.EnsureConfigured(logger);
            try {
                using (var response = (HttpWebResponse) CreateRequest(uri).GetResponse()) {
                    CheckResponse(response, requireHttps);
                    effective = response.ResponseUri;
                    // ContentLength is -1 when the server declares none. This check then passes,
                    // and ReadCapped alone enforces the cap. A declared 20000 is refused here
                    // before any body is read.
                    if (response.ContentLength > maxBytes) {
                        throw new UpdateRefusedException("not-authentic",
                            "The answer is " + response.ContentLength + " bytes, more than a manifest can be.");
                    }
                    using (Stream stream = response.GetResponseStream()) {
                        byte[] bytes = ReadCapped(stream, maxBytes);
                        // A declared length must be met exactly. For example, a declared 900 with
                        // 850 bytes received fails as transfer-failed. With no declared length,
                        // any size up to the cap is accepted.
                        if (response.ContentLength >= 0 && bytes.Length != response.ContentLength) {
                            throw new UpdateRefusedException("transfer-failed",
                                "The answer ended after " + bytes.Length + " of " + response.ContentLength + " bytes.");
                        }
                        return bytes;
                    }
                }
            } catch (WebException ex) {
                // Refuse only builds the exception, and it is thrown here so the catch ends the
                // method.
                throw Refuse(ex);
            } catch (IOException ex) {
                // An IOException here is a break while reading the body, after the response
                // headers arrived.
                throw new UpdateRefusedException("transfer-failed", "The connection broke off: " + ex.Message, 0, ex);
            }
        }

        static void DownloadWeb(Uri uri, bool requireHttps, SignedManifest manifest, string target, Logger logger) {
            TlsConfigurator.EnsureConfigured(logger);
            try {
                using (var response = (HttpWebResponse) CreateRequest(uri).GetResponse()) {
                    CheckResponse(response, requireHttps);
                    // A declared size that differs from the manifest fails before CopyHashed
                    // creates the target file.
                    if (response.ContentLength >= 0 && response.ContentLength != manifest.Size) {
                        throw new UpdateRefusedException("file-mismatch",
                            "The server offers " + response.ContentLength + " bytes; the manifest names " + manifest.Size + ".");
                    }
                    using (Stream stream = response.GetResponseStream()) {
                        // Size and hash refusals from CopyHashed pass through unchanged, since
                        // only WebException and IOException are caught below.
                        long copied = CopyHashed(stream, manifest, target);
                        if (response.ContentLength >= 0 && copied != response.ContentLength) {
                            throw new UpdateRefusedException("transfer-failed",
                                "The download ended after " + copied + " of " + response.ContentLength + " bytes.");
                        }
                    }
                }
            } catch (WebException ex) {
                throw Refuse(ex);
            } catch (IOException ex) {
                throw new UpdateRefusedException("transfer-failed", "The download broke off: " + ex.Message, 0, ex);
            }
        }

        // --- folder ------------------------------------------------------

        static void CopyFolderFile(string path, SignedManifest manifest, string target) {
            FileStream file;
            try {
                // Sharing ReadWrite and Delete lets the file open even while another process holds
                // it open for writing or deletion.
                file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            } catch (FileNotFoundException ex) {
                throw new UpdateRefusedException("not-found", "No such file: " + path, 0, ex);
            } catch (DirectoryNotFoundException ex) {
                throw new UpdateRefusedException("not-found", "No such folder: " + path, 0, ex);
            } catch (UnauthorizedAccessException ex) {
                throw new UpdateRefusedException("access-denied", "Access denied: " + path, 0, ex);
            } catch (IOException ex) {
                // Any other I/O failure on the source, such as an unreachable share, is reported
                // as no-connection.
                throw new UpdateRefusedException("no-connection", "The update folder could not be read: " + ex.Message, 0, ex);
            }
            using (file) {
                // The file's length is compared with the manifest before CopyHashed creates the
                // target.
                if (file.Length != manifest.Size) {
                    throw new UpdateRefusedException("file-mismatch",
                        "The file has " + file.Length + " bytes; the manifest names " + manifest.Size + ".");
                }
                try {
                    CopyHashed(file, manifest, target);
                } catch (IOException ex) {
                    throw new UpdateRefusedException("no-connection", "The update folder could not be read: " + ex.Message, 0, ex);
                }
            }
        }

        // --- shared ------------------------------------------------------

        /// <summary>
        /// Copies a stream to <paramref name="target"/>, hashing it as it goes,
        /// and refuses anything that is not the file the manifest names.
        /// </summary>
        static long CopyHashed(Stream source, SignedManifest manifest, string target) {
            // 81920 bytes per read for the program copy.
            byte[] buffer = new byte[81920];
            long copied = 0;
            string actual;
            FileStream output;
            try {
                // CreateNew fails if the target already exists. Only access denial is translated
                // here; an IOException goes to the caller's catch, which reports it as
                // transfer-failed on the web or no-connection from a folder.
                output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            } catch (UnauthorizedAccessException ex) {
                throw new UpdateRefusedException("folder-not-writable", "The staging file could not be created: " + ex.Message, 0, ex);
            }
            using (output)
            using (var hash = new System.Security.Cryptography.SHA256CryptoServiceProvider()) {
                int count;
                while ((count = source.Read(buffer, 0, buffer.Length)) > 0) {
                    copied += count;
                    // The check comes before the write, so no more than Size bytes reach the
                    // target. For example, with Size 1000 and reads of 800 and 800, the total
                    // reaches 1600 and is refused with only 800 written.
                    if (copied > manifest.Size) {
                        throw new UpdateRefusedException("file-mismatch", "The file is longer than the " + manifest.Size + " bytes the manifest names.");
                    }
                    // Each chunk is hashed in order as it arrives, so the whole file is never held
                    // in memory.
                    hash.TransformBlock(buffer, 0, count, null, 0);
                    output.Write(buffer, 0, count);
                }
                // A zero-length final block completes the hash so that hash.Hash can be read.
                hash.TransformFinalBlock(buffer, 0, 0);
                // Flush(true) pushes the data through to disk before the file is closed.
                output.Flush(true);
                actual = ToHex(hash.Hash);
            }
            // A file that is too long is caught inside the loop; one that is too short is caught
            // here, once the stream has ended.
            if (copied != manifest.Size) {
                throw new UpdateRefusedException("file-mismatch",
                    "The file has " + copied + " bytes; the manifest names " + manifest.Size + ".");
            }
            // The comparison is ordinal against ToHex's lowercase output, so the manifest's
            // SHA-256 matches only when written as 64 lowercase hex digits.
            if (!string.Equals(actual, manifest.Sha256, StringComparison.Ordinal)) {
                throw new UpdateRefusedException("file-mismatch",
                    "The file's SHA-256 is " + actual + "; the manifest names " + manifest.Sha256 + ".");
            }
            return copied;
        }

        static byte[] ReadFolderFile(string path, int maxBytes) {
            try {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                    // The length check is made before reading, and ReadCapped still caps the bytes
                    // in case the file grows while it is read.
                    if (stream.Length > maxBytes) {
                        throw new UpdateRefusedException("not-authentic", "The file is " + stream.Length + " bytes, more than a manifest can be.");
                    }
                    return ReadCapped(stream, maxBytes);
                }
            } catch (FileNotFoundException ex) {
                throw new UpdateRefusedException("not-found", "No such file: " + path, 0, ex);
            } catch (DirectoryNotFoundException ex) {
                throw new UpdateRefusedException("not-found", "No such folder: " + path, 0, ex);
            } catch (UnauthorizedAccessException ex) {
                throw new UpdateRefusedException("access-denied", "Access denied: " + path, 0, ex);
            } catch (IOException ex) {
                throw new UpdateRefusedException("no-connection", "The update folder could not be read: " + ex.Message, 0, ex);
            }
        }

        /// <summary>
        /// The count is cumulative across reads, so exactly maxBytes is accepted and one byte more
        /// is refused. With a cap of 16384, 16384 bytes pass and 16385 fail.
        /// </summary>
        static byte[] ReadCapped(Stream stream, int maxBytes) {
            byte[] buffer = new byte[8192];
            int read = 0;
            int count;
            using (var received = new MemoryStream()) {
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0) {
                    read += count;
                    if (read > maxBytes) {
                        throw new UpdateRefusedException("not-authentic", "The answer is longer than " + maxBytes + " bytes.");
                    }
                    received.Write(buffer, 0, count);
                }
                return received.ToArray();
            }
        }

        /// <summary>
        /// Each byte becomes two lowercase digits, high nibble first: 0xA7 gives "a7".
        /// </summary>
        static string ToHex(byte[] bytes) {
            char[] digits = new char[bytes.Length * 2];
            const string Hex = "0123456789abcdef";
            for (int i = 0; i < bytes.Length; i++) {
                digits[2 * i] = Hex[bytes[i] >> 4];
                digits[2 * i + 1] = Hex[bytes[i] & 0x0f];
            }
            return new string(digits);
        }

        /// <summary>
        /// The refusal a failed web request stands for. Any response that came
        /// with the failure is closed.
        /// </summary>
        static UpdateRefusedException Refuse(WebException ex) {
            // Classify reads the status from ex.Response before that response is closed, so the
            // order of these two lines matters.
            UpdateRefusedException refused = Classify(ex);
            if (ex.Response != null) ex.Response.Close();
            return refused;
        }

        static UpdateRefusedException Classify(WebException ex) {
            var response = ex.Response as HttpWebResponse;
            switch (ex.Status) {
                case WebExceptionStatus.NameResolutionFailure:
                case WebExceptionStatus.ProxyNameResolutionFailure:
                    return new UpdateRefusedException("name-not-resolved", ex.Message, 0, ex);
                case WebExceptionStatus.ConnectFailure:
                    return new UpdateRefusedException("no-connection", ex.Message, 0, ex);
                case WebExceptionStatus.Timeout:
                    return new UpdateRefusedException("timeout", ex.Message, 0, ex);
                case WebExceptionStatus.TrustFailure:
                    return new UpdateRefusedException("certificate-not-trusted", ex.Message, 0, ex);
                case WebExceptionStatus.SecureChannelFailure:
                    return new UpdateRefusedException("secure-channel-failed", ex.Message, 0, ex);
                case WebExceptionStatus.RequestProhibitedByProxy:
                    return new UpdateRefusedException("proxy-refused", ex.Message, 0, ex);
                // A protocol error carrying an HTTP response keeps its status code. A 407 becomes
                // proxy-refused, and any other code becomes http-status; for example, 404 gives
                // "answered HTTP 404" with HttpStatus 404.
                case WebExceptionStatus.ProtocolError: {
                    if (response != null) {
                        int status = (int) response.StatusCode;
                        if (response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired) {
                            return new UpdateRefusedException("proxy-refused", ex.Message, status, ex);
                        }
                        return new UpdateRefusedException("http-status", "The update server answered HTTP " + status + ".", status, ex);
                    }
                    return new UpdateRefusedException("transfer-failed", ex.Message, 0, ex);
                }
                default:
                    // Unlisted statuses keep the status name in the message, so the log still says
                    // which failure it was.
                    return new UpdateRefusedException("transfer-failed", ex.Status + ": " + ex.Message, 0, ex);
            }
        }
    }
}
