/*
 * Decodes a base64 login QR image and accepts it only if the bytes form a structurally sound PNG
 * of bounded size, returning the decoded bytes unchanged. DecodePng checks the sizes and the
 * leading signature bytes, then walks the chunks in order. For each chunk it verifies the CRC with
 * ComputeCrc32, and for the header it also checks the fields with ValidHeaderEncoding. Every
 * rejection is reported as an InvalidDataException.
 */
using System;
using System.IO;
using System.Text;

namespace EvviRa.MerchantTerminal.Runtime
{
    public static class LoginQrImage
    {
        /// <summary>
        /// These limits cap the base64 text, the decoded bytes and each image side. The text limit
        /// is checked before decoding, so oversized input is never decoded.
        /// </summary>
        private const int MaximumBase64Length = 512 * 1024;
        private const int MaximumPngBytes = 384 * 1024;
        private const int MaximumDimension = 1024;

        private static readonly byte[] Signature =
        {
            137, 80, 78, 71, 13, 10, 26, 10
        };

        public static byte[] DecodePng(string base64)
        {
            if (string.IsNullOrWhiteSpace(base64) ||
                base64.Length > MaximumBase64Length)
            {
                throw new InvalidDataException("Login QR image is missing or too large.");
            }
            byte[] bytes;
            try
            {
                bytes = Convert.FromBase64String(base64);
            }
            catch (FormatException error)
            {
                throw new InvalidDataException("Login QR image is not base64.", error);
            }
            // 57 bytes is the smallest layout the chunk loop can accept: 8 signature bytes, a
            // 25-byte header chunk, then an empty data chunk and an empty end chunk of 12 bytes
            // each.
            if (bytes.Length < 57 || bytes.Length > MaximumPngBytes)
            {
                throw new InvalidDataException("Login QR PNG size is invalid.");
            }
            for (int index = 0; index < Signature.Length; index++)
            {
                if (bytes[index] != Signature[index])
                {
                    throw new InvalidDataException("Login QR image is not PNG.");
                }
            }

            // Each chunk holds a 4-byte big-endian length, a 4-byte type, the data, and a 4-byte
            // CRC over type and data, hence 12 bytes of overhead per chunk. The loop stops at the
            // end chunk or when fewer than 12 bytes remain.
            int offset = Signature.Length;
            bool sawHeader = false;
            bool sawImageData = false;
            bool sawEnd = false;
            while (offset <= bytes.Length - 12)
            {
                int length = ReadBigEndianInt32(bytes, offset);
                // A length with its top bit set reads as negative and is rejected. The sum is
                // computed as a long, so a huge length cannot wrap around and slip past the bounds
                // test.
                if (length < 0 || length > MaximumPngBytes ||
                    offset + 12L + length > bytes.Length)
                {
                    throw new InvalidDataException("Login QR PNG chunk is invalid.");
                }
                string type = Encoding.ASCII.GetString(bytes, offset + 4, 4);
                uint actualCrc = ReadBigEndianUInt32(bytes, offset + 8 + length);
                uint expectedCrc = ComputeCrc32(bytes, offset + 4, length + 4);
                if (actualCrc != expectedCrc)
                {
                    throw new InvalidDataException("Login QR PNG checksum is invalid.");
                }
                // The first chunk must be the 13-byte header: width and height come first, then
                // bit depth and color type. The compression, filter and interlace bytes follow and
                // must be 0, 0, and 0 or 1.
                if (!sawHeader)
                {
                    if (type != "IHDR" || length != 13)
                    {
                        throw new InvalidDataException("Login QR PNG header is invalid.");
                    }
                    int width = ReadBigEndianInt32(bytes, offset + 8);
                    int height = ReadBigEndianInt32(bytes, offset + 12);
                    if (width <= 0 || height <= 0 ||
                        width > MaximumDimension || height > MaximumDimension ||
                        (long)width * height > 1048576)
                    {
                        throw new InvalidDataException(
                            "Login QR PNG dimensions are invalid.");
                    }
                    if (!ValidHeaderEncoding(bytes[offset + 16], bytes[offset + 17]) ||
                        bytes[offset + 18] != 0 || bytes[offset + 19] != 0 ||
                        bytes[offset + 20] > 1)
                    {
                        throw new InvalidDataException(
                            "Login QR PNG encoding is invalid.");
                    }
                    sawHeader = true;
                }
                else if (type == "IHDR")
                {
                    throw new InvalidDataException(
                        "Login QR PNG has duplicate headers.");
                }
                if (type == "IDAT")
                {
                    sawImageData = true;
                }
                if (type == "IEND")
                {
                    // The end chunk must be empty and must end exactly at the end of the buffer,
                    // so trailing data is rejected.
                    if (length != 0 || offset + 12 + length != bytes.Length)
                    {
                        throw new InvalidDataException(
                            "Login QR PNG ending is invalid.");
                    }
                    sawEnd = true;
                    break;
                }
                offset += 12 + length;
            }
            // Running out of chunks before an end chunk, or never seeing a data chunk, is rejected
            // here.
            if (!sawHeader || !sawImageData || !sawEnd)
            {
                throw new InvalidDataException("Login QR PNG is incomplete.");
            }
            return bytes;
        }

        /// <summary>
        /// Combines bytes most significant first. A first byte of 128 or more gives a negative int,
        /// which the callers' range checks reject.
        /// </summary>
        private static int ReadBigEndianInt32(byte[] value, int offset)
        {
            return (value[offset] << 24) | (value[offset + 1] << 16) |
                (value[offset + 2] << 8) | value[offset + 3];
        }

        private static uint ReadBigEndianUInt32(byte[] value, int offset)
        {
            return ((uint)value[offset] << 24) | ((uint)value[offset + 1] << 16) |
                ((uint)value[offset + 2] << 8) | value[offset + 3];
        }

        private static bool ValidHeaderEncoding(byte bitDepth, byte colorType)
        {
            // Accepts only the bit depths the PNG format defines for each color type, for example
            // 8 or 16 for color types 2, 4 and 6. Unknown color types are rejected.
            switch (colorType)
            {
                case 0:
                    return bitDepth == 1 || bitDepth == 2 || bitDepth == 4 ||
                        bitDepth == 8 || bitDepth == 16;
                case 2:
                    return bitDepth == 8 || bitDepth == 16;
                case 3:
                    return bitDepth == 1 || bitDepth == 2 || bitDepth == 4 ||
                        bitDepth == 8;
                case 4:
                case 6:
                    return bitDepth == 8 || bitDepth == 16;
                default:
                    return false;
            }
        }

        private static uint ComputeCrc32(byte[] value, int offset, int length)
        {
            // Bitwise reflected CRC-32: the register starts at all ones, the polynomial is applied
            // once per bit, and the result is inverted. DecodePng compares it with the stored CRC,
            // which is read big-endian.
            const uint polynomial = 0xedb88320u;
            uint crc = 0xffffffffu;
            for (int index = offset; index < offset + length; index++)
            {
                crc ^= value[index];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0
                        ? (crc >> 1) ^ polynomial
                        : crc >> 1;
                }
            }
            return ~crc;
        }
    }
}
