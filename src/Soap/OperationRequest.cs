/*
 * Holds one outgoing file: its bytes, name and MIME type, set through the constructor and not
 * changed afterwards.
 */
namespace BrataDex.Soap
{
    internal sealed class OperationRequest
    {
        public OperationRequest(byte[] payload, string fileName, string contentType)
        {
            Payload = payload;
            FileName = fileName;
            ContentType = contentType;
        }

        public byte[] Payload { get; private set; }

        public string FileName { get; private set; }

        public string ContentType { get; private set; }
    }
}
