/*
 * Checks what ValidateFragments does to JP2-wrapped fragments once J2KCodec is loaded, by raising
 * the event through DicomGlobal. Under the JPEG 2000 lossless syntax, each wrapped fragment must
 * come back as exactly the bare codestream, with Modified set and the basic offset table dropped,
 * and must still decode. Fragments under another syntax, very short ones and ones with a malformed
 * box must be returned untouched, and the scan over them must end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DicomObjects;
using DicomObjects.EventArguments;
using ValdaRix.Dicom.Objects.J2K.Codec;
using Xunit;

namespace ValdaRix.Tests
{
    public class FragmentTests
    {
        private static readonly string Lossless = DicomUIDs.TransferSyntaxes.JPEG2000Lossless.Value;

        private static byte[] Box(string type, byte[] body, uint? length = null)
        {
            // A length of 0 or 1 can be forced: in JP2 box rules, 0 means the box runs to the end
            // of the data and 1 means an 8-byte length follows the type.
            uint boxLength = length ?? (uint)(8 + body.Length);
            byte[] header = { (byte)(boxLength >> 24), (byte)(boxLength >> 16), (byte)(boxLength >> 8), (byte)boxLength };
            return header.Concat(type.Select(c => (byte)c)).Concat(body).ToArray();
        }

        /// <summary>
        /// Signature, ftyp and jp2h (ihdr and colr) boxes: the 77 bytes before jp2c.
        /// </summary>
        private static byte[] Jp2Header()
        {
            // A 22-byte ihdr and a 15-byte colr make a 45-byte jp2h, which with the 12-byte
            // signature and 20-byte ftyp gives the 77.
            byte[] ihdr = Box("ihdr", new byte[] { 0, 0, 0, 32, 0, 0, 0, 32, 0, 1, 7, 7, 0, 0 });
            byte[] colr = Box("colr", new byte[] { 1, 0, 0, 0, 0, 0, 17 });
            return Box("jP  ", new byte[] { 0x0D, 0x0A, 0x87, 0x0A })
                .Concat(Box("ftyp", new byte[] { (byte)'j', (byte)'p', (byte)'2', (byte)' ', 0, 0, 0, 0, (byte)'j', (byte)'p', (byte)'2', (byte)' ' }))
                .Concat(Box("jp2h", ihdr.Concat(colr).ToArray())).ToArray();
        }

        private static ValidateFragmentsArgs Raise(string transferSyntax, byte[] fragment)
        {
            Assert.True(J2KCodec.IsLoaded);
            // A non-null offset table lets the tests see whether the handler clears it.
            ValidateFragmentsArgs args = new ValidateFragmentsArgs
            {
                DataSet = new DicomDataSet { OriginalTS = transferSyntax },
                Fragments = new[] { fragment },
                BasicOffsetTable = new uint[] { 0 },
            };
            DicomGlobal.RaiseValidateFragments(args);
            return args;
        }

        [Fact]
        public void Jp2FragmentsAreCutToTheCodestream()
        {
            byte[] pixels = TestSupport.Gradient(32, 32, 1);
            byte[] codestream = TestSupport.Compress(pixels, 32, 32, 1, 8, false, Lossless);
            // Four layouts: plain; a free box after jp2c; jp2c with length 0; and jp2c with length
            // 1 and an 8-byte big-endian length of the codestream plus 16 (length, type and
            // extended length fields), followed by a free box.
            List<byte[]> fragments = new List<byte[]>
            {
                Jp2Header().Concat(Box("jp2c", codestream)).ToArray(),
                Jp2Header().Concat(Box("jp2c", codestream)).Concat(Box("free", new byte[4])).ToArray(),
                Jp2Header().Concat(Box("jp2c", codestream, 0)).ToArray(),
                Jp2Header().Concat(Box("jp2c", BitConverter.GetBytes((ulong)codestream.Length + 16).Reverse().Concat(codestream).ToArray(), 1))
                    .Concat(Box("free", new byte[4])).ToArray(),
            };
            foreach (byte[] fragment in fragments)
            {
                ValidateFragmentsArgs args = Raise(Lossless, fragment);
                Assert.True(args.Modified);
                Assert.Null(args.BasicOffsetTable);
                // Every layout, trailing boxes included, must reduce to exactly the codestream
                // bytes.
                Assert.Equal(codestream, args.Fragments[0]);
                byte[] decoded = new byte[pixels.Length];
                TestSupport.Decompress(args.Fragments[0], decoded, 32, 32, 1, 8, false);
                Assert.Equal(pixels, decoded);
            }
        }

        [Fact]
        public void OtherSyntaxesShortAndDamagedFragmentsAreLeft()
        {
            byte[] jp2 = Jp2Header().Concat(Box("jp2c", TestSupport.Gradient(8, 8, 1))).ToArray();
            // Only a signature box and a jp2c box holding eight zero bytes, 28 bytes in all.
            byte[] shortFragment = Box("jP  ", new byte[] { 0x0D, 0x0A, 0x87, 0x0A }).Concat(Box("jp2c", new byte[8])).ToArray();
            // A box whose extended length (0) is shorter than its own 16-byte header.
            byte[] damaged = Jp2Header().Concat(Box("free", new byte[8], 1)).Concat(Box("jp2c", TestSupport.Gradient(8, 8, 1))).ToArray();
            foreach ((string transferSyntax, byte[] fragment) in new[] { ("1.2.840.10008.1.2.4.50", jp2), (Lossless, shortFragment), (Lossless, damaged) })
            {
                // Run on a task with a 10-second wait, so a scan stuck on the damaged box fails
                // the test instead of hanging it.
                Task<ValidateFragmentsArgs> raise = Task.Run(() => Raise(transferSyntax, fragment));
                Assert.True(raise.Wait(TimeSpan.FromSeconds(10)), "the fragment scan did not end");
                ValidateFragmentsArgs args = raise.Result;
                Assert.False(args.Modified);
                Assert.NotNull(args.BasicOffsetTable);
                // Untouched means the same array object, not just equal bytes.
                Assert.Same(fragment, args.Fragments[0]);
            }
        }
    }
}
