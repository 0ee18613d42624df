using System;
using System.IO;
using System.Net;

namespace ValdaRix.Dicom.Objects.J2K.Codec.util
{
    ///<summary>
    ///<para>An extension of the BinaryReader class that expects the data to be coming from a Big-Endian
    ///source (Network byte order) such as a DICOM data set or a Java DataInputStream.</para>
    ///<para>It overrides the regular BinaryReader methods to support the conversion from BE to LE
    ///as well as adding support for reading the 48-bit unsigned integer values for length fields.</para>
    ///</summary>
    internal class BEBinaryReader : BinaryReader
    {
        /// <summary>
        /// bytes are read sequentially into this array before
        /// being "auto-magically" converted to the desired type
        /// </summary>
        private byte[] readBytes = new byte[8];

        /// <summary>
        /// Initializes a new instance of the BEBinaryReader class using the BinaryReader ctor as our B-D
        /// </summary>
        public BEBinaryReader(MemoryStream s) : base(s) { }

        /// <summary>
        /// Gets the reader's current byte position in the Stream
        /// </summary>
        public virtual int Pos
        {
            get
            {
                // The cast truncates positions past int.MaxValue, so the reader is meant for
                // streams under 2 GB.
                return (int)BaseStream.Position;
            }
        }

        /// <summary>
        /// Gets the stream's length in bytes
        /// </summary>
        public virtual int Length
        {
            get
            {
                // The length is cast to int like Pos, so it is only exact for streams under 2 GB.
                return (int)BaseStream.Length;
            }
        }

        /// <summary>
        /// Seeks to the specific location in the stream (offset from the beginning)
        /// </summary>
        /// <param name="offset">offset, in bytes, into the stream</param>
        public virtual void Seek(long offset)
        {
            // An offset is always taken from the start of the stream, whatever the current
            // position is.
            Seek(offset, SeekOrigin.Begin);
        }

        /// <summary>
        /// Seeks to the specific location in the stream
        /// </summary>
        /// <param name="offset">offset, in bytes, into the stream</param>
        /// <param name="origin">position from where to offset - use SeekOrigin.Begin, SeekOrigin.Current and SeekOrigin.End</param>
        public virtual void Seek(long offset, SeekOrigin origin)
        {
            BaseStream.Seek(offset, origin);
        }

        /// <summary>
        ///  Reads a jp2 box from the current stream and advances the current position within the stream by the
        ///  number of bytes read. Also returns the length of a box in bytes, box type and extended box length
        ///  (only for boxes with special length field wich is 1) if the box has enough data.
        /// </summary>
        /// <param name="boxLength">Length of a box</param>
        /// <param name="boxType">Box type</param>
        /// <param name="boxExtendedLength">Extended box length (64-bit)</param>
        /// <returns>True if box is strictly successfully read</returns>
        public bool ReadJ2KBox(ref uint boxLength, ref uint boxType, ref ulong boxExtendedLength)
        {
            //If the box header is over the stream end
            if (BaseStream.Position + 8 > BaseStream.Length)
            {
                // Nothing is read or consumed here, so the stream position is the same as before
                // the call.
                return false;
            }
            // The length field counts the whole box, including this eight-byte header.
            boxLength = ReadUInt32();
            boxType = ReadUInt32();

            // A length of 1 means the real size follows as a 64-bit field, so the header grows to
            // 16 bytes.
            if (boxLength == 1)
            {
                // The rest of the 16-byte header must be in the stream as well.
                if (BaseStream.Position + 8 > BaseStream.Length)
                {
                    return false;
                }
                boxExtendedLength = ReadUInt64();
            }
            else
            {
                // Reset here so a caller's value from an earlier box never survives into this one.
                boxExtendedLength = 0;
            }
            //If the box is over the Stream end (boxLength counts the eight header bytes already read),
            //or its extended length is shorter than its 16-byte header or past a long, either of which would seek the caller backwards
            if (boxLength > BaseStream.Length - BaseStream.Position + 8 || (boxLength == 1 && (boxExtendedLength < 16 || boxExtendedLength > long.MaxValue)))
            {
                // The eight header bytes are already consumed here, so the stream is not rewound
                // on failure.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads a 16-bit signed integer from the current stream and advances the current position of the stream by two bytes.
        /// </summary>
        /// <returns>A 16-bit signed integer read from BE source</returns>
        public override short ReadInt16()
        {
            // The base reader returns a little-endian value, and swapping it gives the big-endian
            // value, e.g. bytes 01 02 give 0x0102.
            return IPAddress.NetworkToHostOrder(base.ReadInt16());
        }

        /// <summary>
        /// Reads a 16-bit unsigned integer from the current stream and advances the current position of the stream by two bytes.
        /// </summary>
        /// <returns>A 16-bit unsigned integer read from BE source</returns>
        public override ushort ReadUInt16()
        {
            // Fewer than two bytes left is the end of the stream, as for the base reader.
            if (this.Read(readBytes, 0, 2) < 2)
            {
                throw new EndOfStreamException();
            }
            // The first byte is the high byte, e.g. bytes 12 34 give 0x1234 = 4660.
            return (ushort)(readBytes[0] << 8 | readBytes[1]);
        }

        /// <summary>
        /// Reads a 32-bit signed integer from the current stream and advances the current position of the stream by four bytes.
        /// </summary>
        /// <returns>A 32-bit signed integer read from BE source</returns>
        public override int ReadInt32()
        {
            return IPAddress.NetworkToHostOrder(base.ReadInt32());
        }

        /// <summary>
        /// Reads a 32-bit unsigned integer from the current stream and advances the current position of the stream by four bytes.
        /// </summary>
        /// <returns>A 32-bit unsigned integer read from BE source</returns>
        public override uint ReadUInt32()
        {
            // A short read is the end of the stream, so no stale buffer bytes are returned.
            if (base.Read(readBytes, 0, 4) < 4)
            {
                throw new EndOfStreamException();
            }
            // Each byte is cast to uint before shifting, so a top byte of 0x80 or more gives no
            // sign extension.
            return (uint)readBytes[0] << 24 | (uint)readBytes[1] << 16 | (uint)readBytes[2] << 8 | readBytes[3];
        }

        /// <summary>
        /// Reads an 64-bit signed integer from the current stream and advances the current position of the stream by eight bytes.
        /// </summary>
        /// <returns>A 64-bit signed integer read from BE source</returns>
        public override long ReadInt64()
        {
            // The swap puts the first stream byte in the high-order position, matching the
            // big-endian order.
            return IPAddress.NetworkToHostOrder(base.ReadInt64());
        }

        /// <summary>
        /// Reads an 64-bit unsigned integer from the current stream and advances the current position of the stream by eight bytes.
        /// </summary>
        /// <returns>A 64-bit unsigned integer read from BE source</returns>
        public override ulong ReadUInt64()
        {
            // As with the 32-bit read, a short read is the end of the stream.
            if (base.Read(readBytes, 0, 8) < 8)
            {
                throw new EndOfStreamException();
            }
            // Every byte is widened to ulong before shifting; shifting an int by 32 or more would
            // wrap the shift count.
            return (ulong)readBytes[0] << 56 | (ulong)readBytes[1] << 48 | (ulong)readBytes[2] << 40 | (ulong)readBytes[3] << 32 | (ulong)readBytes[4] << 24 | (ulong)readBytes[5] << 16 | (ulong)readBytes[6] << 8 | readBytes[7];
        }

        /// <summary>
        /// Reads a 32-bit floating point number stored in big-endian byte order
        /// </summary>
        /// <returns>A 32-bit floating pointer number</returns>
        public override float ReadSingle()
        {
            // The base reader takes the raw four bytes as little-endian, and reversing them gives
            // the big-endian value.
            byte[] floatAsBytes = BitConverter.GetBytes(base.ReadSingle());
            // Unlike the integer methods this allocates a new array on each call, so the shared
            // buffer is not touched.
            Array.Reverse(floatAsBytes);
            return BitConverter.ToSingle(floatAsBytes, 0);
        }

        /// <summary>
        /// Reads a 64-bit floating point number stored in big-endian byte order
        /// </summary>
        /// <returns>A 64-bit floating pointer number</returns>
        public override double ReadDouble()
        {
            // Same reversal as ReadSingle, applied to the eight bytes of a double.
            byte[] doubleAsBytes = BitConverter.GetBytes(base.ReadDouble());
            Array.Reverse(doubleAsBytes);
            return BitConverter.ToDouble(doubleAsBytes, 0);
        }
    }
}
