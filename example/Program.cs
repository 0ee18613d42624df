/*
 * Acts as a host for J2KCodec. It compresses a 64 by 64 8-bit monochrome gradient losslessly,
 * decompresses it and compares the result with the original. It then wraps the codestream in JP2
 * boxes and raises ValidateFragments to show the fragment cut back to the bare codestream. One
 * compression arguments object goes to PrepareFunction and then to Compress, and decompression
 * reuses its data set and size.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using DicomObjects;
using DicomObjects.DicomCodecs;
using DicomObjects.EventArguments;
using ValdaRix.Dicom.Objects.J2K.Codec;
using ValdaRix.Utilities;

namespace ValdaRix.Example
{
    /// <summary>
    /// Plays the host's part: loads the codec, compresses and decompresses one frame, and raises
    /// ValidateFragments for a JP2-wrapped copy of the codestream.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// One JP2 box: big-endian length, type, body.
        /// </summary>
        private static byte[] Box(string type, params byte[] body)
        {
            // The 8 covers the four-byte length and the four-byte type, so a four-byte body, as in
            // the signature box, gives 12, written as 0, 0, 0, 12.
            int length = 8 + body.Length;
            return new[] { (byte)(length >> 24), (byte)(length >> 16), (byte)(length >> 8), (byte)length }
                .Concat(type.Select(c => (byte)c)).Concat(body).ToArray();
        }

        /// <summary>
        /// Runs the example.
        /// </summary>
        public static void Main()
        {
            // Set first so that anything logged during the run goes to a log folder beside the
            // program; the last line prints the file that was used.
            LogWriter.LogFileLocation = Path.Combine(AppContext.BaseDirectory, "log");
            Console.WriteLine("J2KCodec.IsLoaded: " + J2KCodec.IsLoaded);

            const int rows = 64, columns = 64;
            byte[] pixels = new byte[rows * columns];
            for (int i = 0; i < pixels.Length; i++)
            {
                // Each sample is twice its column plus twice its row, at most 252, so the byte
                // cast never wraps; index 65 is column 1, row 1, giving 4.
                pixels[i] = (byte)((i % columns) * 2 + (i / columns) * 2);
            }
            string lossless = DicomUIDs.TransferSyntaxes.JPEG2000Lossless.Value;
            J2KCodec codec = new J2KCodec();
            CompressionArguments compression = new CompressionArguments
            {
                DataSet = new DicomDataSet(),
                Size = new Size(columns, rows),
                Planes = 1,
                BitsStored = 8,
                PhotometricInterpretation = "MONOCHROME2",
                OutputTransferSyntax = lossless,
                SourceArray = pixels,
                DestinationStream = new MemoryStream(),
            };
            // PrepareFunction runs on the same arguments object before Compress writes to
            // DestinationStream, as a host would call them.
            codec.PrepareFunction(compression);
            codec.Compress(compression);
            byte[] codestream = ((MemoryStream)compression.DestinationStream).ToArray();
            Console.WriteLine("Compressed {0} bytes of pixels to a {1}-byte codestream", pixels.Length, codestream.Length);

            byte[] decoded = new byte[pixels.Length];
            codec.Decompress(new DecompressionArguments
            {
                DataSet = compression.DataSet,
                Size = compression.Size,
                Planes = 1,
                BitsStored = 8,
                SourceStream = new MemoryStream(codestream),
                DestinationArray = decoded,
            });
            Console.WriteLine("Decompressed pixels match: " + decoded.SequenceEqual(pixels));

            // The ihdr body holds rows and columns as big-endian 32-bit values, so 64 sits alone
            // in the low byte of each.
            byte[] ihdr = Box("ihdr", 0, 0, 0, rows, 0, 0, 0, columns, 0, 1, 7, 7, 0, 0);
            byte[] fragment = Box("jP  ", 0x0D, 0x0A, 0x87, 0x0A)
                .Concat(Box("ftyp", (byte)'j', (byte)'p', (byte)'2', (byte)' ', 0, 0, 0, 0, (byte)'j', (byte)'p', (byte)'2', (byte)' '))
                .Concat(Box("jp2h", ihdr)).Concat(Box("jp2c", codestream)).ToArray();
            // OriginalTS must name a JPEG 2000 syntax, because fragments under other syntaxes are
            // left as they are.
            ValidateFragmentsArgs validate = new ValidateFragmentsArgs
            {
                DataSet = new DicomDataSet { OriginalTS = lossless },
                Fragments = new[] { fragment },
            };
            DicomGlobal.RaiseValidateFragments(validate);
            Console.WriteLine("Fragment length before ValidateFragments: {0}, after: {1}, equals the codestream: {2}",
                fragment.Length, validate.Fragments[0].Length, validate.Fragments[0].SequenceEqual(codestream));

            Console.WriteLine("Log file: " + LogWriter.CurrentLogFilePathAndName);
        }
    }
}
