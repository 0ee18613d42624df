/*
 * Exercises J2KCodec through the TestSupport helpers, which call PrepareFunction, Compress and
 * Decompress the way a host does. Lossless data must come back exactly across 8 to 20 bits, signed
 * and unsigned samples, one and three planes and non-square frames, while lossy output must be
 * smaller yet close. A bad codestream must throw a DicomException and leave an Error line in the
 * log, and the colour-space metadata must match expectations. Codec and log settings are static,
 * so a test that changes one restores it.
 */
using System;
using System.IO;
using System.Linq;
using DicomObjects;
using DicomObjects.DicomCodecs;
using DicomObjects.Enums;
using ValdaRix.Dicom.Objects.J2K.Codec;
using ValdaRix.Utilities;
using Xunit;

namespace ValdaRix.Tests
{
    public class CodecTests
    {
        private static readonly string Lossless = DicomUIDs.TransferSyntaxes.JPEG2000Lossless.Value;
        private static readonly string Lossy = DicomUIDs.TransferSyntaxes.JPEG2000Lossy.Value;

        [Fact]
        public void LoadsAndRoundTripsLosslessly()
        {
            Assert.True(J2KCodec.IsLoaded);

            // The last argument reads the codestream through a stream that returns at most 100
            // bytes per Read.
            TestSupport.AssertLosslessRoundTrip(TestSupport.Gradient(32, 32, 1), 32, 32, 1, 8, false, true);
            short[] signed = new short[64 * 64];
            for (int i = 0; i < signed.Length; i++)
            {
                // Values start at -32768 and climb by 1000 a column and 17 a row, peaking at
                // -32768 + 63000 + 1071 = 31303, inside short range.
                signed[i] = (short)(-32768 + (i % 64) * 1000 + (i / 64) * 17);
            }
            TestSupport.AssertLosslessRoundTrip(signed, 64, 64, 1, 16, true);
            // Adding 32768 gives 0 to 64071, and shifting right by 4 gives 0 to 4004, inside 12
            // bits.
            TestSupport.AssertLosslessRoundTrip(signed.Select(v => (ushort)((v + 32768) >> 4)).ToArray(), 64, 64, 1, 12, false);
            // Times 8 reaches 512568, above 16 bits but under 2^20, so 20 bits are stored in an
            // int array.
            TestSupport.AssertLosslessRoundTrip(signed.Select(v => (v + 32768) * 8).ToArray(), 64, 64, 1, 20, false);
            TestSupport.AssertLosslessRoundTrip(TestSupport.Gradient(32, 32, 3), 32, 32, 3, 8, false);
            TestSupport.AssertLosslessRoundTrip(TestSupport.Gradient(20, 200, 1), 20, 200, 1, 8, false);
        }

        [Fact]
        public void LossyIsSmallerAndClose()
        {
            byte[] pixels = new byte[64 * 64];
            for (int i = 0; i < pixels.Length; i++)
            {
                // The last term adds 0 to 48, varying from pixel to pixel, and sums above 255 wrap
                // in the byte cast, giving detail that lossy coding cannot keep exactly.
                pixels[i] = (byte)((i % 64) * 3 + (i / 64) * 2 + (i * 7919 % 13) * 4);
            }
            byte[] lossless = TestSupport.Compress(pixels, 64, 64, 1, 8, false, Lossless);
            // Quality 50 under the lossy syntax; 100 or no quality would mean lossless.
            byte[] lossy = TestSupport.Compress(pixels, 64, 64, 1, 8, false, Lossy, 50);
            Assert.True(lossy.Length < lossless.Length, lossy.Length + " >= " + lossless.Length);

            byte[] decoded = new byte[pixels.Length];
            TestSupport.Decompress(lossy, decoded, 64, 64, 1, 8, false);
            Assert.NotEqual(pixels, decoded);
            // Decoded pixels must differ from the original yet stay within a mean absolute error
            // of 8.
            Assert.True(pixels.Zip(decoded, (a, b) => Math.Abs(a - b)).Average() < 8);
        }

        [Fact]
        public void RetainedMemoryModeRoundTrips()
        {
            J2KCodec.SetRetainedMemoryMode(true);
            try
            {
                TestSupport.AssertLosslessRoundTrip(TestSupport.Gradient(32, 32, 1), 32, 32, 1, 8, false, true);
            }
            finally
            {
                // Retained memory mode is static, so it is switched off even when the round trip
                // fails.
                J2KCodec.SetRetainedMemoryMode(false);
            }
        }

        [Fact]
        public void FailedDecompressThrowsAndLogsError()
        {
            // Reading LogFolder first makes TestSupport set LogWriter.LogFileLocation to the
            // temporary folder before the error is logged.
            Assert.NotNull(TestSupport.LogFolder);
            byte[] notCodestream = new byte[100];
            DicomException ex = Assert.Throws<DicomException>(() => TestSupport.Decompress(notCodestream, new byte[64], 8, 8, 1, 8, false));
            // The codec reports a failed decompress with code 999, kept in HResult.
            Assert.Equal(999, ex.HResult);
            Assert.Contains(File.ReadAllLines(LogWriter.CurrentLogFilePathAndName),
                line => line.Contains("\tError\tJ2KCodec\t") && line.Contains("Decompress"));
        }

        [Fact]
        public void PrepareFunctionSetsColourSpaceAndLossyMetadata()
        {
            J2KCodec codec = new J2KCodec();
            ModificationArguments lossy = new ModificationArguments { DataSet = new DicomDataSet(), Planes = 3, PhotometricInterpretation = "RGB", OutputTransferSyntax = Lossy };
            codec.PrepareFunction(lossy);
            Assert.Equal("RGB", lossy.RequestedColourSpace);
            Assert.Equal("JPEG 2000", lossy.LossyDescription);
            Assert.Equal("ISO_15444_1", lossy.LossyMethod);
            Assert.Equal("YBR_ICT", lossy.DataSet.Value(Keyword.PhotometricInterpretation));

            ModificationArguments lossless = new ModificationArguments { DataSet = new DicomDataSet(), Planes = 3, PhotometricInterpretation = "RGB", OutputTransferSyntax = Lossless };
            codec.PrepareFunction(lossless);
            Assert.Equal("YBR_RCT", lossless.DataSet.Value(Keyword.PhotometricInterpretation));
            Assert.Null(lossless.LossyDescription);

            // A single-plane frame gets no colour-space request and no Photometric Interpretation
            // in the data set.
            ModificationArguments mono = new ModificationArguments { DataSet = new DicomDataSet(), Planes = 1, PhotometricInterpretation = "MONOCHROME2", OutputTransferSyntax = Lossless };
            codec.PrepareFunction(mono);
            Assert.Null(mono.RequestedColourSpace);
            Assert.Null(mono.DataSet.Value(Keyword.PhotometricInterpretation));
        }

        [Theory]
        [InlineData("YBR_ICT", "RGB")]
        [InlineData("YBR_RCT", "RGB")]
        [InlineData("MONOCHROME2", "MONOCHROME2")]
        public void DecompressedPhotometricInterpretation(string stored, string reported)
        {
            DicomDataSet dataSet = new DicomDataSet();
            dataSet.Add(Keyword.PhotometricInterpretation, stored);
            Assert.Equal(reported, new J2KCodec().DecompressedPhotmetricInterpretation(dataSet));
        }
    }
}
