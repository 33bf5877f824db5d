using System.Collections.Generic;

namespace BrataDex.Soap
{
    internal sealed class MimePart
    {
        /// <summary>
        /// Headers and Body start empty rather than null, and Headers is never reassigned.
        /// </summary>
        public MimePart()
        {
            Headers = new Dictionary<string, string>();
            Body = new byte[0];
        }

        public IDictionary<string, string> Headers { get; private set; }

        public byte[] Body { get; set; }
    }
}
