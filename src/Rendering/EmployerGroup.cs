using System.Collections.Generic;

namespace BrataDex.Rendering
{
    // One employer's cases; the groups give the readable parts their count and order.
    // Cases without a usable identity form one group with an empty key, so no case disappears.
    internal sealed class EmployerGroup<T>
    {
        public EmployerGroup(string key, string carrierCode, string bknr)
        {
            Key = key;
            CarrierCode = carrierCode;
            Bknr = bknr;
            Cases = new List<T>();
        }

        public string Key { get; private set; }
        /// <summary>
        /// Only the unassigned group can have an empty key, because usable keys always contain a
        /// "-".
        /// </summary>
        public bool IsUnassigned { get { return Key.Length == 0; } }
        public string CarrierCode { get; private set; }
        public string Bknr { get; private set; }
        public IList<T> Cases { get; private set; }
    }
}
