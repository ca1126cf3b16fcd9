// Stand-in for the PeNet package, which no registry here serves. Reads only what the container
// library asks: whether a file is a 32-bit PE image, from its optional header's magic number.
// A file too short to hold the headers throws IndexOutOfRangeException.
using System.IO;

namespace PeNet
{
    public class PeFile
    {
        private const int Pe32Magic = 0x10b;

        public PeFile(string path)
        {
            var bytes = File.ReadAllBytes(path);
            // The offset of the "PE\0\0" signature is at 0x3C; the optional header's magic follows
            // the signature and the 20-byte COFF header.
            var peOffset = bytes[0x3C] | bytes[0x3D] << 8 | bytes[0x3E] << 16 | bytes[0x3F] << 24;
            var magicOffset = peOffset + 4 + 20;
            Is32Bit = (bytes[magicOffset] | bytes[magicOffset + 1] << 8) == Pe32Magic;
        }

        public bool Is32Bit { get; }

        public static bool Is32BitPeFile(string path)
        {
            return new PeFile(path).Is32Bit;
        }
    }
}
