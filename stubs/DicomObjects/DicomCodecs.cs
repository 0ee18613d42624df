// Stand-in for the codec interface of the DicomObjects .NET library: only the members that
// J2KCodec uses.
using System;
using System.Drawing;
using System.IO;

namespace DicomObjects.DicomCodecs
{
    /// <summary>
    /// Base class of a codec that the host loads and calls.
    /// </summary>
    public abstract class SimpleCodec
    {
        /// <summary>
        /// Initializes a new instance of the SimpleCodec class; the host's arguments are not used here.
        /// </summary>
        protected SimpleCodec(int bits, bool option)
        {
        }

        /// <summary>
        /// Compresses one frame into args.DestinationStream.
        /// </summary>
        public abstract void Compress(CompressionArguments args);

        /// <summary>
        /// Decompresses one frame into args.DestinationArray.
        /// </summary>
        public abstract void Decompress(DecompressionArguments args);

        /// <summary>
        /// Sets the data set's metadata before compression.
        /// </summary>
        public abstract void PrepareFunction(ModificationArguments args);

        /// <summary>
        /// Gives the photometric interpretation of the decompressed pixels.
        /// </summary>
        public abstract string DecompressedPhotmetricInterpretation(DicomDataSet parent);
    }

    /// <summary>
    /// The image description the host hands to every codec call.
    /// </summary>
    public class DicomCodecBaseArguments
    {
        /// <summary>
        /// Gets or sets the data set the frame belongs to.
        /// </summary>
        public DicomDataSet DataSet { get; set; }

        /// <summary>
        /// Gets or sets the frame's width and height.
        /// </summary>
        public Size Size { get; set; }

        /// <summary>
        /// Gets or sets the samples per pixel.
        /// </summary>
        public int Planes { get; set; }

        /// <summary>
        /// Gets or sets the bits stored per sample.
        /// </summary>
        public int BitsStored { get; set; }

        /// <summary>
        /// Gets or sets whether the samples are signed.
        /// </summary>
        public bool isSigned { get; set; }

        /// <summary>
        /// Gets or sets the photometric interpretation of the frame.
        /// </summary>
        public string PhotometricInterpretation { get; set; }
    }

    /// <summary>
    /// Arguments of a change of transfer syntax.
    /// </summary>
    public class ModificationArguments : DicomCodecBaseArguments
    {
        /// <summary>
        /// Gets or sets the transfer syntax UID being written.
        /// </summary>
        public string OutputTransferSyntax { get; set; }

        /// <summary>
        /// Gets or sets the colour space the codec wants its input in.
        /// </summary>
        public string RequestedColourSpace { get; set; }

        /// <summary>
        /// Gets or sets the description of a lossy compression.
        /// </summary>
        public string LossyDescription { get; set; }

        /// <summary>
        /// Gets or sets the method of a lossy compression.
        /// </summary>
        public string LossyMethod { get; set; }
    }

    /// <summary>
    /// Arguments of Compress.
    /// </summary>
    public class CompressionArguments : ModificationArguments
    {
        /// <summary>
        /// Gets or sets the frame's pixels.
        /// </summary>
        public Array SourceArray { get; set; }

        /// <summary>
        /// Gets or sets the stream the compressed frame is written to.
        /// </summary>
        public Stream DestinationStream { get; set; }

        /// <summary>
        /// Gets or sets the requested quality, 100 or none meaning lossless.
        /// </summary>
        public int? Quality { get; set; }
    }

    /// <summary>
    /// Arguments of Decompress.
    /// </summary>
    public class DecompressionArguments : DicomCodecBaseArguments
    {
        /// <summary>
        /// Gets or sets the stream holding the compressed frame.
        /// </summary>
        public Stream SourceStream { get; set; }

        /// <summary>
        /// Gets or sets the array the pixels are written to.
        /// </summary>
        public Array DestinationArray { get; set; }
    }
}
