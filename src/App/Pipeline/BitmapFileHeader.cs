using System;
using System.Buffers.Binary;

namespace App.Pipeline
{
    /// <summary>
    /// The first 14 bytes of a bitmap file: signature, file size and the offset of the pixel data.
    /// </summary>
    [Serializable]
    internal sealed class BitmapFileHeader
    {
        private ushort signature;
        private uint fileSize;
        private uint pixelDataOffset;

        public ushort GetSignature() { return signature; }
        public uint GetPixelDataOffset() { return pixelDataOffset; }
        public void SetPixelDataOffset(uint value) { pixelDataOffset = value; }

        /// <summary>
        /// A header for pixel data of imageSize bytes that follow the 54 header bytes.
        /// </summary>
        public BitmapFileHeader(int imageSize)
        {
            // 19778 is "BM" read as a little-endian value.
            signature = 19778;
            pixelDataOffset = 54;
            fileSize = (uint)imageSize + pixelDataOffset;
        }

        /// <summary>
        /// Reads the header from the start of a 54-byte header buffer.
        /// </summary>
        public BitmapFileHeader(byte[] buffer)
        {
            signature = BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(0));
            fileSize = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(2));
            pixelDataOffset = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(10));
        }

        /// <summary>
        /// Writes the header into bytes 0 to 13 of the buffer; the two reserved words are 0.
        /// </summary>
        public void WriteTo(byte[] buffer)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(0), signature);
            BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(2), fileSize);
            BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(6), 0u);
            BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(10), pixelDataOffset);
        }
    }
}
