// Stand-in for the DicomObjects .NET library's data set, exception, global settings and UIDs:
// only the members that J2KCodec uses, plus the one call that raises ValidateFragments.
using System;
using System.Collections.Generic;
using DicomObjects.Enums;
using DicomObjects.EventArguments;

namespace DicomObjects
{
    /// <summary>
    /// A DICOM data set holding attribute values by keyword.
    /// </summary>
    public class DicomDataSet
    {
        private readonly Dictionary<Keyword, object> _values = new Dictionary<Keyword, object>();

        /// <summary>
        /// Gets or sets the transfer syntax UID the data set was read in.
        /// </summary>
        public string OriginalTS { get; set; } = string.Empty;

        /// <summary>
        /// Adds an attribute, replacing any value it already has.
        /// </summary>
        public void Add(Keyword keyword, object value)
        {
            _values[keyword] = value;
        }

        /// <summary>
        /// Gets an attribute's value, or null when the data set does not hold it.
        /// </summary>
        public object Value(Keyword keyword)
        {
            return _values.TryGetValue(keyword, out object value) ? value : null;
        }
    }

    /// <summary>
    /// An error raised by the library or a codec; the code is kept in HResult.
    /// </summary>
    public class DicomException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the DicomException class.
        /// </summary>
        public DicomException(int code, string message) : base(message)
        {
            HResult = code;
        }
    }

    /// <summary>
    /// Library-wide settings and events.
    /// </summary>
    public static class DicomGlobal
    {
        /// <summary>
        /// Gets or sets whether files are closed once they have been read.
        /// </summary>
        public static bool CloseFilesAfterReading { get; set; }

        /// <summary>
        /// Raised for the fragments of encapsulated pixel data as they are read.
        /// </summary>
        public static event Action<ValidateFragmentsArgs> ValidateFragments;

        /// <summary>
        /// Called by the host when it reads encapsulated pixel data: hands the fragments to every
        /// ValidateFragments handler.
        /// </summary>
        public static void RaiseValidateFragments(ValidateFragmentsArgs args)
        {
            ValidateFragments?.Invoke(args);
        }
    }

    /// <summary>
    /// A unique identifier.
    /// </summary>
    public class DicomUID
    {
        /// <summary>
        /// Initializes a new instance of the DicomUID class.
        /// </summary>
        public DicomUID(string value)
        {
            Value = value;
        }

        /// <summary>
        /// Gets the UID string.
        /// </summary>
        public string Value { get; }
    }

    /// <summary>
    /// Well-known UIDs.
    /// </summary>
    public static class DicomUIDs
    {
        /// <summary>
        /// Transfer syntax UIDs.
        /// </summary>
        public static class TransferSyntaxes
        {
            /// <summary>
            /// JPEG 2000 Image Compression (Lossless Only).
            /// </summary>
            public static readonly DicomUID JPEG2000Lossless = new DicomUID("1.2.840.10008.1.2.4.90");

            /// <summary>
            /// JPEG 2000 Image Compression.
            /// </summary>
            public static readonly DicomUID JPEG2000Lossy = new DicomUID("1.2.840.10008.1.2.4.91");
        }
    }
}

namespace DicomObjects.Enums
{
    /// <summary>
    /// Attribute keywords.
    /// </summary>
    public enum Keyword
    {
        /// <summary>
        /// Photometric Interpretation (0028,0004).
        /// </summary>
        PhotometricInterpretation,
    }
}

namespace DicomObjects.EventArguments
{
    /// <summary>
    /// Arguments of DicomGlobal.ValidateFragments.
    /// </summary>
    public class ValidateFragmentsArgs
    {
        /// <summary>
        /// Gets or sets the data set the pixel data belongs to.
        /// </summary>
        public DicomDataSet DataSet { get; set; }

        /// <summary>
        /// Gets or sets the fragments; a handler may replace them.
        /// </summary>
        public byte[][] Fragments { get; set; }

        /// <summary>
        /// Gets or sets whether a handler changed the fragments.
        /// </summary>
        public bool Modified { get; set; }

        /// <summary>
        /// Gets or sets the basic offset table of the fragments.
        /// </summary>
        public uint[] BasicOffsetTable { get; set; }
    }
}
