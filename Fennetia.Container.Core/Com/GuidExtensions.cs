/*
 * Derives a package-specific GUID by XOR-ing a GUID's bytes with an MD5 hash of the package id, so
 * the same GUID and id always give the same result. The high bit of byte 7 is forced on, and byte
 * 8 is handled apart from the mask.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Fennetia.Container.Core.Com
{
    public static class GuidExtensions
    {
        private const int VirtualIndicator = 128;
        private const int SkipThreeBits = 31; // same as mask except for the version variant that needs to comply with the uuid version and variant standards
        private const int VirtualIndicatorIndex = 7;
        private const int UuidVariantIndex = 8;
        public static Guid Virtualise(this Guid guid, string packageId)
        {
            var mask = BitMask(packageId);
            var guidBytes = guid.ToByteArray();
            var virtualGuidBytes = new byte[16];
            // Bytes 0 to 7 use mask bytes 0 to 7, byte 8 ignores the mask, and bytes 9 to 15 use
            // mask bytes 8 to 14.
            for (var i = 0; i < guidBytes.Length; i++)
            {
                var guidByte = guidBytes[i];
                if (i < 8)
                {
                    virtualGuidBytes[i] = (byte)(mask[i] ^ guidByte);
                    if (i == VirtualIndicatorIndex)
                    {
                        // set the virtual indicator bit
                        virtualGuidBytes[i] = (byte)(VirtualIndicator | virtualGuidBytes[i]);
                    }
                }
                else if (i == UuidVariantIndex)
                {
                    // XOR with 31 flips only the low five bits, so the top three bits of this byte
                    // keep the input's value.
                    virtualGuidBytes[i] = (byte)(SkipThreeBits ^ guidByte);
                }
                else
                {
                    virtualGuidBytes[i] = (byte)(mask[i - 1] ^ guidByte);
                }
            }
            // virtualGuidBytes is now the virtualized guid
            return new Guid(virtualGuidBytes);
        }
        private static byte[] BitMask(string packageId)
        {
            var allOnes = new byte[] { 255,255,255,255,
                                       255,255,255,255,
                                       255,255,255,255,
                                       255,255,255,255};
            // A null or empty package id gives an all-ones mask, so every masked byte is simply
            // inverted.
            if (string.IsNullOrEmpty(packageId))
            {
                return allOnes;
            }
            byte[] mask;
            using (var md5 = MD5.Create())
            {
                // The id is hashed as UTF-16 bytes, and MD5 yields 16 bytes, the length of a GUID.
                mask = md5.ComputeHash(Encoding.Unicode.GetBytes(packageId));
            }
            return mask;
        }
    }
}
