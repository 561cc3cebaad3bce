using System;
using System.Buffers.Binary;

namespace App.Pipeline
{
    /// <summary>
    /// The 40-byte info header of a 24-bit bitmap file, which follows the 14-byte file header.
    /// </summary>
    [Serializable]
    internal sealed class BitmapInfoHeader
    {
        private const int Offset = 14;
        private int width;
        private int height;
        private ushort bitCount;
        private int imageSize;
        private int xPixelsPerMeter;
        private int yPixelsPerMeter;

        public int GetWidth() { return width; }
        public int GetHeight() { return height; }
        public ushort GetBitCount() { return bitCount; }
        public int GetImageSize() { return imageSize; }
        public int GetXPixelsPerMeter() { return xPixelsPerMeter; }
        public void SetXPixelsPerMeter(int value) { xPixelsPerMeter = value; }
        public void SetYPixelsPerMeter(int value) { yPixelsPerMeter = value; }

        /// <summary>
        /// Bytes per row: three bytes a pixel, rounded up to a multiple of 4.
        /// </summary>
        public int GetStride() { return MathUtil.RoundUpToMultipleOf4(width * bitCount / 8); }

        /// <summary>
        /// A header for a 24-bit image stored bottom-up, as a bitmap file stores it.
        /// </summary>
        public BitmapInfoHeader(int width, int height)
        {
            this.width = width;
            this.height = height;
            bitCount = 24;
            imageSize = GetStride() * height;
        }

        /// <summary>
        /// Reads the header from bytes 14 to 53 of a 54-byte header buffer.
        /// </summary>
        public BitmapInfoHeader(byte[] buffer)
        {
            width = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(Offset + 4));
            height = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(Offset + 8));
            bitCount = BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(Offset + 14));
            imageSize = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(Offset + 20));
            xPixelsPerMeter = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(Offset + 24));
            yPixelsPerMeter = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(Offset + 28));
        }

        /// <summary>
        /// Writes the header into bytes 14 to 53 of the buffer: one plane, no compression and no
        /// palette.
        /// </summary>
        public void WriteTo(byte[] buffer)
        {
            Span<byte> span = buffer.AsSpan(Offset, 40);
            span.Clear();
            BinaryPrimitives.WriteInt32LittleEndian(span, 40);
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(4), width);
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(8), height);
            BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(12), 1);
            BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(14), bitCount);
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(20), imageSize);
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(24), xPixelsPerMeter);
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(28), yPixelsPerMeter);
        }
    }
}
