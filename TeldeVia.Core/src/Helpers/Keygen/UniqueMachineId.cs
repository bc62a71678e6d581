/*
 * Derives a repeatable GUID for this machine by hashing its name, OS version string and processor
 * count with SHA-256.
 */
using System.Security.Cryptography;
using System.Text;

namespace TeldeVia.Core.Helpers.Keygen
{
    public class UniqueMachineId
    {
        public static Guid GetMachineGuid()
        {
            // A change to any of the three values, such as a new core count, yields a different
            // GUID.
            var combined = Environment.MachineName + Environment.OSVersion?.ToString() + Environment.ProcessorCount.ToString();
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(combined));
                var guidBytes = new byte[16];
                // SHA-256 yields 32 bytes, and a Guid takes only the first 16.
                Array.Copy(hash, guidBytes, 16);
                return new Guid(guidBytes);
            }
        }
    }
}
