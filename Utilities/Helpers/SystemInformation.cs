using System;
using System.Security.Cryptography;
using System.Text;

namespace Utilities.Helpers
{
    public static class SystemInformation
    {
        /// <summary>
        /// What identifies this machine: a GUID derived from its name, the same on every start.
        /// </summary>
        public static HardwareInformation GetHardWareInformation()
        {
            using (var md5 = MD5.Create())
            {
                return new HardwareInformation(new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName))));
            }
        }
    }

    public class HardwareInformation
    {
        public Guid Guid { get; }

        public HardwareInformation(Guid guid)
        {
            Guid = guid;
        }
    }
}
