// Stand-in for the MSIWMIACPI2 library, which is not in the repository. The real one talks to the
// embedded controller through ACPI WMI; this one keeps one data byte per command in memory.
using System.Collections.Generic;

namespace MSIWMIACPI2
{
    public class WmiAcpiLib2
    {
        public enum Methods
        {
            Get_Data, Set_Data
        }

        private readonly Dictionary<byte, byte> mData = new Dictionary<byte, byte>();

        /// <summary>
        /// The ACPI WMI version whose methods this offers.
        /// </summary>
        public int WmiMajorVersion
        {
            get { return 2; }
        }

        /// <summary>
        /// Set_Data stores data[0] for cmd. Both methods answer with the byte stored for cmd in
        /// byte 1 of the response.
        /// </summary>
        public bool ExecuteWmiMethod(Methods method, byte cmd, byte[] data, out byte[] response)
        {
            if (method == Methods.Set_Data)
            {
                mData[cmd] = data[0];
            }

            byte value;
            mData.TryGetValue(cmd, out value);
            response = new byte[] { 0, value };
            return true;
        }
    }
}
