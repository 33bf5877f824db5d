/*
 * Carries the three file paths of one saved debug request. SaveRequestStream hands it to
 * SaveRequestHeaders, so the headers and metadata land beside the same stream file.
 */
namespace BrataDex.Soap
{
    internal sealed class DebugRequestCaptureContext
    {
        public DebugRequestCaptureContext(string streamPath, string metadataPath, string headersPath)
        {
            StreamPath = streamPath;
            MetadataPath = metadataPath;
            HeadersPath = headersPath;
        }

        public string StreamPath { get; private set; }

        public string MetadataPath { get; private set; }

        public string HeadersPath { get; private set; }
    }
}
