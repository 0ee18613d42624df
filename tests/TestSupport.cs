using System;
using System.Drawing;
using System.IO;
using DicomObjects;
using DicomObjects.DicomCodecs;
using ValdaRix.Dicom.Objects.J2K.Codec;
using ValdaRix.Utilities;
using Xunit;

// LogWriter and J2KCodec keep static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValdaRix.Tests
{
    /// <summary>
    /// Shared setup: the log folder and the host's side of codec calls.
    /// </summary>
    internal static class TestSupport
    {
        /// <summary>
        /// A fresh log folder holding an older log and another file; set as LogWriter.LogFileLocation on first use.
        /// </summary>
        internal static readonly string LogFolder = CreateLogFolder();

        /// <summary>
        /// The name of the older file put in the log folder before the first write.
        /// </summary>
        internal const string OlderLogFileName = "L20000101_01.txt";

        /// <summary>
        /// The name of a file in the log folder that is not a log.
        /// </summary>
        internal const string OtherFileName = "notes.txt";

        private static string CreateLogFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "valdarix-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, OlderLogFileName), "older");
            File.WriteAllText(Path.Combine(folder, OtherFileName), "not a log");
            LogWriter.LogFileLocation = folder;
            return folder;
        }

        /// <summary>
        /// Calls PrepareFunction then Compress on one arguments object, as the host does.
        /// </summary>
        internal static byte[] Compress(Array pixels, int rows, int columns, int planes, int bits, bool signed, string transferSyntax, int? quality = null)
        {
            CompressionArguments args = new CompressionArguments
            {
                DataSet = new DicomDataSet(),
                Size = new Size(columns, rows),
                Planes = planes,
                BitsStored = bits,
                isSigned = signed,
                PhotometricInterpretation = planes == 3 ? "RGB" : "MONOCHROME2",
                OutputTransferSyntax = transferSyntax,
                SourceArray = pixels,
                DestinationStream = new MemoryStream(),
                Quality = quality,
            };
            J2KCodec codec = new J2KCodec();
            codec.PrepareFunction(args);
            codec.Compress(args);
            return ((MemoryStream)args.DestinationStream).ToArray();
        }

        /// <summary>
        /// Calls Decompress into the given array, as the host does; chunked reads the codestream
        /// from a stream that is not a MemoryStream.
        /// </summary>
        internal static void Decompress(byte[] codestream, Array destination, int rows, int columns, int planes, int bits, bool signed, bool chunked = false)
        {
            new J2KCodec().Decompress(new DecompressionArguments
            {
                DataSet = new DicomDataSet(),
                Size = new Size(columns, rows),
                Planes = planes,
                BitsStored = bits,
                isSigned = signed,
                SourceStream = chunked ? new ChunkedStream(codestream) : new MemoryStream(codestream),
                DestinationArray = destination,
            });
        }

        /// <summary>
        /// Compresses losslessly, decompresses into a new array and asserts the pixels come back.
        /// </summary>
        internal static void AssertLosslessRoundTrip<T>(T[] pixels, int rows, int columns, int planes, int bits, bool signed, bool chunked = false)
        {
            T[] decoded = new T[pixels.Length];
            Decompress(Compress(pixels, rows, columns, planes, bits, signed, DicomUIDs.TransferSyntaxes.JPEG2000Lossless.Value), decoded, rows, columns, planes, bits, signed, chunked);
            Assert.Equal(pixels, decoded);
        }

        /// <summary>
        /// An 8-bit gradient of rows x columns x planes samples.
        /// </summary>
        internal static byte[] Gradient(int rows, int columns, int planes)
        {
            byte[] pixels = new byte[rows * columns * planes];
            for (int i = 0; i < pixels.Length; i++)
            {
                int pixel = i / planes;
                pixels[i] = (byte)((pixel % columns) * 3 + (pixel / columns) * 5 + (i % planes) * 60);
            }
            return pixels;
        }

        /// <summary>
        /// A seekable stream that hands out at most 100 bytes a Read, as a file or network stream may.
        /// </summary>
        private sealed class ChunkedStream : Stream
        {
            private readonly MemoryStream _inner;

            public ChunkedStream(byte[] data)
            {
                _inner = new MemoryStream(data);
            }

            public override bool CanRead => true;
            public override bool CanSeek => true;
            public override bool CanWrite => false;
            public override long Length => _inner.Length;
            public override long Position { get => _inner.Position; set => _inner.Position = value; }
            public override void Flush() { }
            public override int Read(byte[] buffer, int offset, int count) => _inner.Read(buffer, offset, Math.Min(count, 100));
            public override long Seek(long offset, SeekOrigin origin) => _inner.Seek(offset, origin);
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        }
    }
}
