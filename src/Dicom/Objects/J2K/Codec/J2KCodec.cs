/*
 * Plugs a JPEG 2000 codec into the DICOM library's codec interface by calling native compress and
 * decompress entry points in a 32-bit or 64-bit kdu library. The static constructor picks the
 * library that matches the process bitness. It preloads msvcr100 and msvcp100 and then the codec
 * DLL from folders near the assembly, and when the codec loads it hooks fragment validation so
 * that JP2-wrapped fragments are cut down to their bare codestream. Compress and Decompress copy
 * pixel data into unmanaged memory, call the native function and copy the result back. They either
 * allocate per call or, after SetRetainedMemoryMode(true), borrow buffers from a shared pool under
 * a lock. PrepareFunction and DecompressedPhotmetricInterpretation keep the Photometric
 * Interpretation in step with the colour transform used.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using DicomObjects;
using DicomObjects.Enums;
using DicomObjects.EventArguments;
using DicomObjects.DicomCodecs;
using ValdaRix.Utilities;
using ValdaRix.Dicom.Objects.J2K.Codec.util;

namespace ValdaRix.Dicom.Objects.J2K.Codec
{
    // JPEG2000 wrapper code to be used with the DicomCodecs
    // interface of the DicomObjects .NET library
	public class J2KCodec : SimpleCodec
	{
        #region J2K BOX RELATED CONSTANTS

        /// <summary>
        /// Each constant packs a four-character JPEG 2000 box type into a big-endian uint, with the
        /// characters given in the comment after it; for example 'jp2c' is 0x6a 0x70 0x32 0x63. In
        /// this file only the signature and codestream codes and the superbox list below are read.
        /// </summary>
        private const uint jp2_signature_4cc = 0x6a502020U;
        // "jP  "
        private const uint jp2_file_type_4cc = 0x66747970U;
        // "ftyp"
        private const uint jp2_header_4cc = 0x6a703268U;
        // "jp2h"
        private const uint jp2_image_header_4cc = 0x69686472U;
        // "ihdr"
        private const uint jp2_bits_per_component_4cc = 0x62706363U;
        // "bpcc"
        private const uint jp2_colour_4cc = 0x636f6c72U;
        // "colr"
        private const uint jp2_palette_4cc = 0x70636c72U;
        // "pclr"
        private const uint jp2_component_mapping_4cc = 0x636d6170U;
        // "cmap"
        private const uint jp2_channel_definition_4cc = 0x63646566U;
        // "cdef"
        private const uint jp2_resolution_4cc = 0x72657320U;
        // "res "
        private const uint jp2_capture_resolution_4cc = 0x72657363U;
        // "resc"
        private const uint jp2_display_resolution_4cc = 0x72657364U;
        // "resd"
        private const uint jp2_codestream_4cc = 0x6a703263U;
        // "jp2c"
        private const uint jp2_dtbl_4cc = 0x6474626cU;
        // "dtbl"
        private const uint jp2_data_entry_url_4cc = 0x75726C20U;
        // "url "
        private const uint jp2_fragment_table_4cc = 0x6674626cU;
        // "ftbl"
        private const uint jp2_fragment_list_4cc = 0x666c7374U;
        // "flst"
        private const uint jp2_cross_reference_4cc = 0x63726566U;
        // "cref"
        private const uint jp2_reader_requirements_4cc = 0x72726571U;
        // "rreq"
        private const uint jp2_codestream_header_4cc = 0x6a706368U;
        // "jpch"
        private const uint jp2_desired_reproductions_4cc = 0x64726570U;
        // "drep"
        private const uint jp2_compositing_layer_hdr_4cc = 0x6a706c68U;
        // "jplh"
        private const uint jp2_registration_4cc = 0x63726567U;
        // "creg"
        private const uint jp2_opacity_4cc = 0x6f706374U;
        // "opct"
        private const uint jp2_colour_group_4cc = 0x63677270U;
        // "cgrp"
        private const uint jp2_composition_4cc = 0x636f6d70u;
        // "comp"
        private const uint jp2_comp_options_4cc = 0x636f7074U;
        // "copt"
        private const uint jp2_comp_instruction_set_4cc = 0x696e7374u;
        // "inst"
        private const uint jp2_layer_extensions_4cc = 0x6a636c78u;
        // "jclx"
        private const uint jp2_layer_extensions_info_4cc = 0x6a6c7869u;
        // "jlxi"
        private const uint jp2_multi_codestream_4cc = 0x6a326378u;
        // "j2cx"
        private const uint jp2_multi_codestream_info_4cc = 0x6a326369u;
        // "j2ci"
        private const uint jp2_iprights_4cc = 0x6a703269u;
        // "jp2i"
        private const uint jp2_uuid_4cc = 0x75756964U;
        // "uuid"
        private const uint jp2_uuid_info_4cc = 0x75696e66u;
        // "uinf"
        private const uint jp2_label_4cc = 0x6c626c20U;
        // "lbl "
        private const uint jp2_xml_4cc = 0x786d6c20u;
        // "xml "
        private const uint jp2_number_list_4cc = 0x6e6c7374u;
        // "nlst"
        private const uint jp2_roi_description_4cc = 0x726f6964u;
        // "roid"
        private const uint jp2_association_4cc = 0x61736f63u;
        // "asoc"
        private const uint jp2_group_4cc = 0x67727020u;
        // "grp "
        private const uint mj2_movie_4cc = 0x6d6f6f76;
        // "moov"
        private const uint mj2_movie_header_4cc = 0x6d766864;
        // "mvhd"
        private const uint mj2_track_4cc = 0x7472616b;
        // "trak"
        private const uint mj2_track_header_4cc = 0x746b6864;
        // "tkhd"
        private const uint mj2_media_4cc = 0x6d646961;
        // "mdia"
        private const uint mj2_media_header_4cc = 0x6d646864;
        // "mdhd"
        private const uint mj2_media_header_typo_4cc = 0x6d686472;
        // "mhdr"
        private const uint mj2_media_handler_4cc = 0x68646c72U;
        // "hdlr"
        private const uint mj2_media_information_4cc = 0x6d696e66;
        // "minf"
        private const uint mj2_video_media_header_4cc = 0x766d6864;
        // "vmhd"
        private const uint mj2_video_handler_4cc = 0x76696465;
        // "vide"
        private const uint mj2_data_information_4cc = 0x64696e66U;
        // "dinf"
        private const uint mj2_data_reference_4cc = 0x64726566U;
        // "dref"
        private const uint mj2_url_4cc = 0x75726C20U;
        // "url "
        private const uint mj2_sample_table_4cc = 0x7374626CU;
        // "stbl"
        private const uint mj2_sample_description_4cc = 0x73747364U;
        // "stsd"
        private const uint mj2_visual_sample_entry_4cc = 0x6d6a7032;
        // "mjp2"
        private const uint mj2_field_coding_4cc = 0x6669656cU;
        // "fiel"
        private const uint mj2_sample_size_4cc = 0x7374737AU;
        // "stsz"
        private const uint mj2_sample_to_chunk_4cc = 0x73747363;
        // "stsc"
        private const uint mj2_chunk_offset_4cc = 0x7374636fU;
        // "stco"
        private const uint mj2_chunk_offset64_4cc = 0x636f3634U;
        // "co64"
        private const uint mj2_time_to_sample_4cc = 0x73747473;
        // "stts"
        private const uint jpb_elementary_stream_4cc = 0x656c736dU;
        // "elsm"
        private const uint jpb_frame_rate_4cc = 0x66726174U;
        // "frat"
        private const uint jpb_max_bitrate_4cc = 0x62726174U;
        // "brat"
        private const uint jpb_field_coding_4cc = 0x6669656cU;
        // "fiel"
        private const uint jpb_time_code_4cc = 0x74636f64U;
        // "tcod"
        private const uint jpb_colour_4cc = 0x62636f6cU;
        // "bcol"
        private const uint jp2_mdat_4cc = 0x6D646174U;
        // "mdat"
        private const uint jp2_free_4cc = 0x66726565U;
        // "free"
        private const uint mj2_skip_4cc = 0x736B6970U;
        // "skip"
        private const uint jp2_placeholder_4cc = 0x70686c64u; // "phld"

        /// <summary>
        /// Box types that contain other boxes. ReadNextBox walks into these instead of skipping
        /// their content, so a codestream box nested inside one of them is still found; a type
        /// absent from this list is skipped whole by its length.
        /// </summary>
        private static readonly uint[] superboxes = {jp2_header_4cc, jp2_codestream_header_4cc, jp2_fragment_table_4cc, jp2_desired_reproductions_4cc,   
            jp2_compositing_layer_hdr_4cc, jp2_association_4cc, jp2_group_4cc, jp2_uuid_info_4cc, jp2_resolution_4cc,  
            jp2_colour_group_4cc,jp2_composition_4cc, jp2_layer_extensions_4cc,jp2_multi_codestream_4cc, 
            mj2_movie_4cc,mj2_track_4cc,mj2_media_4cc,mj2_media_information_4cc,mj2_data_information_4cc,mj2_sample_table_4cc,jpb_elementary_stream_4cc};
        #endregion

        #region LIBRARY LOADING AND DLL REFERENCES

        /// <summary>
        /// Only the entry points for the running bitness are ever called, and P/Invoke binds a
        /// DllImport on its first call, so the library for the other bitness need not be present.
        /// </summary>
        private const string _kdu_x86_filename = "kdu_x86.dll";
        private const string _kdu_x64_filename = "kdu_x64.dll";
        private const string _msvcp100_filename = "msvcp100.dll";
        private const string _msvcr100_filename = "msvcr100.dll";
        private const string _lib32_subdir = "lib32";
        private const string _lib64_subdir = "lib64";
        private const string _x86_subdir = "x86";
        private const string _x64_subdir = "x64";
        private const string _lib_subdir = "lib";
        /// <summary>
        /// Name of this class, found by reflection in the static initializer and used as the source
        /// tag on every log message.
        /// </summary>
        private static string _className = MethodBase.GetCurrentMethod().DeclaringType.Name;
        /// <summary>
        /// The static constructor sets exactly one of these two to true from IntPtr.Size; Compress
        /// and Decompress use them to pick the x86 or x64 entry point.
        /// </summary>
        private static bool _is32 = false;
        private static bool _is64 = false;
        /// <summary>
        /// Set when the system-folder attempt loads both runtime DLLs; while it is false, each
        /// codec search also tries the runtime DLLs found next to the codec library.
        /// </summary>
        private static bool _isMSVCLoaded = false;
        /// <summary>
        /// True once the codec DLL has been loaded from some search folder; read through IsLoaded
        /// and used to decide whether to hook fragment validation.
        /// </summary>
        private static bool _isLoaded = false;
        private static GCHandle? _kduEnvHandle = null;
        private static System.IntPtr _kduEnvPtr = System.IntPtr.Zero;
        /// <summary>
        /// Loads msvcr100 and then msvcp100 from loadpath with LoadLibrary, skipping any file that
        /// does not exist there. Returns true only when both handles are non-zero; a missing file,
        /// a failed load or an exception gives false after logging. An empty loadpath makes
        /// Path.Combine yield the bare file name, so File.Exists checks it relative to the current
        /// directory.
        /// </summary>
        internal static bool LoadMSVCLibraries(string loadpath)
        {
            IntPtr msvcp100Ptr = System.IntPtr.Zero;
            IntPtr msvcr100Ptr = System.IntPtr.Zero;
            try
            {
                // These lines only log the last recorded Win32 error text around the attempt, for
                // diagnosis; they do not affect the result.
                LogWriter.LogMessage(LogEntry.LogMessageType.Verbose, _className, "  CURRENT SYS MSG (before): " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
                string usemsg = "Attempt loading MSVC libraries from system location " + (string.IsNullOrEmpty(loadpath) ? "(Windows PATH)" : loadpath);
                LogWriter.LogMessage(LogEntry.LogMessageType.Verbose, _className, usemsg);
                LogWriter.LogMessage(LogEntry.LogMessageType.Verbose, _className, "    CURRENT SYS MSG (after): " + new Win32Exception(Marshal.GetLastWin32Error()).Message);

                // msvcr100 is loaded before msvcp100 so that it is already in the process when
                // msvcp100 and the codec library load.
                string msvcr100Filepath = System.IO.Path.Combine(string.IsNullOrEmpty(loadpath) ? string.Empty : loadpath, _msvcr100_filename);
                if (System.IO.File.Exists(msvcr100Filepath))
                {
                    msvcr100Ptr = LoadLibrary(msvcr100Filepath);
                    if (msvcr100Ptr == System.IntPtr.Zero)
                    {
                        usemsg = "MSVC error loading " + msvcr100Filepath + ". " + new Win32Exception(Marshal.GetLastWin32Error()).Message;
                        LogWriter.LogMessage(LogEntry.LogMessageType.Verbose, _className, usemsg);
                    }
                }

                string msvcp100Filepath = System.IO.Path.Combine(string.IsNullOrEmpty(loadpath) ? string.Empty : loadpath, _msvcp100_filename);
                if (System.IO.File.Exists(msvcp100Filepath))
                {
                    msvcp100Ptr = LoadLibrary(msvcp100Filepath);
                    if (msvcp100Ptr == System.IntPtr.Zero)
                    {
                        usemsg = "MSVC error loading " + msvcp100Filepath + ". " + new Win32Exception(Marshal.GetLastWin32Error()).Message;
                        LogWriter.LogMessage(LogEntry.LogMessageType.Verbose, _className, usemsg);
                    }
                }
                usemsg = string.Format("MSVC LoadLibrary() result: {0} {1} | {2} {3}", _msvcr100_filename, (msvcr100Ptr != System.IntPtr.Zero).ToString(), _msvcp100_filename, (msvcp100Ptr != System.IntPtr.Zero).ToString());
                LogWriter.LogMessage(LogEntry.LogMessageType.Verbose, _className, usemsg);
            }
            catch (Exception ex)
            {
                LogWriter.LogMessage(LogEntry.LogMessageType.Verbose, _className, "ERROR: Exception loading MSVC DLLs: " + ex.Message);
            }
            // Both handles must be non-zero; a single loaded runtime DLL still counts as failure,
            // so the callers go on to try another folder.
            return (msvcp100Ptr != System.IntPtr.Zero && msvcr100Ptr != System.IntPtr.Zero);
        }

        /// <summary>
        /// Plain Win32 LoadLibrary. Loading a DLL by full path here means that later DllImport
        /// lookups by bare file name find the module already in the process.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "LoadLibrary")]
        public static extern IntPtr LoadLibrary(string dllToLoad);

        // DLL REFERENCES
        [DllImport(_kdu_x64_filename, CallingConvention = CallingConvention.StdCall, EntryPoint = "j2k_compress_frame")]
        private static extern int _j2k_compress_frame_x64(
            IntPtr data,
            int rows,
            int columns,
            int samplesPerPixel,
            int precision,
            int sign,
            short quality,
            ref IntPtr returnData,
            ref long returnDataLength,
            IntPtr kduEnv);
        /// <summary>
        /// Each native entry point has an x86 and an x64 declaration with the same signature.
        /// Compress and Decompress pass a preallocated block in returnData with its size in
        /// returnDataLength, both by ref, then copy from whatever pointer and length come back; a
        /// return of 0 is treated as success.
        /// </summary>
        [DllImport(_kdu_x86_filename, CallingConvention = CallingConvention.StdCall, EntryPoint = "j2k_compress_frame")]
        private static extern int _j2k_compress_frame_x86(
            IntPtr data,
            int rows,
            int columns,
            int samplesPerPixel,
            int precision,
            int sign,
            short quality,
            ref IntPtr returnData,
            ref long returnDataLength,
            IntPtr kduEnv);
        
        [DllImport(_kdu_x64_filename, CallingConvention = CallingConvention.StdCall, EntryPoint = "j2k_decompress_frame")]
        private static extern int _j2k_decompress_frame_x64(
            IntPtr data,
            long dataLength,
            ref IntPtr returnData,
            ref long returnDataLength,
            ref int colorModel,
            int samplesPerPixel,
            int precision,
            int sign,
            IntPtr kduEnv);
        [DllImport(_kdu_x86_filename, CallingConvention = CallingConvention.StdCall, EntryPoint = "j2k_decompress_frame")]
        private static extern int _j2k_decompress_frame_x86(
            IntPtr data,
            long dataLength,
            ref IntPtr returnData,
            ref long returnDataLength,
            ref int colorModel,
            int samplesPerPixel,
            int precision,
            int sign,
            IntPtr kduEnv);
        
        [DllImport(_kdu_x86_filename, CallingConvention = CallingConvention.StdCall, EntryPoint = "j2k_create_env")]
        private static extern int _j2k_create_env_x86(ref IntPtr kduEnvPtr);
        [DllImport(_kdu_x86_filename, CallingConvention = CallingConvention.StdCall, EntryPoint = "j2k_clean_env")]
        private static extern int _j2k_clean_env_x86(ref IntPtr kduEnv);
        [DllImport(_kdu_x64_filename, CallingConvention = CallingConvention.StdCall, EntryPoint = "j2k_create_env")]
        private static extern int _j2k_create_env_x64(ref IntPtr kduEnvPtr);
        [DllImport(_kdu_x64_filename, CallingConvention = CallingConvention.StdCall, EntryPoint = "j2k_clean_env")]
        private static extern int _j2k_clean_env_x64(ref IntPtr kduEnv);
        
        /// <summary>
        /// Looks for libName in rootPath/subDir and then in the same subDir under each parent
        /// folder, numLevels folders in all, and loads the first copy that LoadLibrary accepts.
        /// Example with numLevels 3 and subDir x64: root/x64, then root/../x64, then
        /// root/../../x64. Returns IntPtr.Zero when nothing loads or when an exception occurs; the
        /// exception is only logged.
        /// </summary>
        internal static IntPtr LoadLibraryRecursive(string libName, string rootPath, string subDir=null, int numLevels=3, bool doLoadMSVC=true)
        {
            // With doLoadMSVC false the runtime DLLs count as already handled; otherwise they are
            // tried first from the system folder and, failing that, from the folder where the
            // codec file is found.
            bool msvcReturnStatus = !doLoadMSVC;
            IntPtr returnPtr = System.IntPtr.Zero;
            string basePath = string.Empty;
            string searchPath = string.Empty;
            // A null or empty subDir searches basePath itself at each level.
            string searchLibName = (string.IsNullOrEmpty(subDir) ? string.Empty : subDir);
            string fullSearchPath = string.Empty;
            string errmsg = string.Empty;

            // LOAD CODEC LIBRARY
            try
            {
                // SET MSVC LOCATION
                if (!msvcReturnStatus)
                    msvcReturnStatus = LoadMSVCLibraries(System.Environment.GetFolderPath(System.Environment.SpecialFolder.System));
                basePath = rootPath;

                for (int ilevrecur = 0; ilevrecur < numLevels; ilevrecur++)
                {
                    // Each pass after the first climbs one folder by appending '..', so the path
                    // grows as root/.. and then root/../.. without being normalized.
                    if (ilevrecur > 0)
                        basePath = Path.Combine(basePath, @"..");

                    searchPath = Path.Combine(basePath, searchLibName);
                    fullSearchPath = Path.Combine(searchPath, libName);
                    LogWriter.LogMessage(LogEntry.LogMessageType.Verbose, _className, "SEARCH: " + searchPath);
                    // LoadLibrary is tried only when the file exists; a file that exists but fails
                    // to load leaves the loop climbing to the next level.
                    if (File.Exists(fullSearchPath))
                    {
                        // Runtime DLLs that sit beside the codec DLL are tried before the codec
                        // itself is loaded, so its dependencies can resolve from that folder.
                        if (!msvcReturnStatus)
                        {
                            msvcReturnStatus = LoadMSVCLibraries(searchPath);
                        }
                        LogWriter.LogMessage(LogEntry.LogMessageType.Verbose, _className, "LOADING: " + fullSearchPath);
                        LogWriter.LogMessage(LogEntry.LogMessageType.Verbose, _className, "    CURRENT SYS MSG: " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
                        // This full-path load is what lets the bare-name DllImport declarations
                        // bind to this copy later.
                        returnPtr = LoadLibrary(fullSearchPath);
                        errmsg = (returnPtr == System.IntPtr.Zero ? new Win32Exception(Marshal.GetLastWin32Error()).Message : string.Empty);
                        LogWriter.LogMessage(LogEntry.LogMessageType.Verbose, _className, "RESULT: " + (returnPtr == IntPtr.Zero ? "false. " + errmsg : "true. ") + errmsg);
                        if (returnPtr != System.IntPtr.Zero)
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the search, and the pointer is returned as it stood, which is
                // IntPtr.Zero unless a load had already succeeded.
                LogWriter.LogMessage(LogEntry.LogMessageType.Verbose, _className, "Exception loading DLL: " + ex.Message + "| " + libName);
            }

            return returnPtr;
        } // END of LoadLibraries

        /// <summary>
        /// One pool entry: an unmanaged source block, an unmanaged destination block and a managed
        /// byte array, each with the size it was allocated at. Compress and Decompress only ever
        /// replace a block with a larger one, so these lengths never shrink while the entry is in
        /// the pool.
        /// </summary>
        private class CodecMemoryBuffer
        {
			public IntPtr sourcePtr = System.IntPtr.Zero;
			public int sourceLength = 0;
			public IntPtr destPtr = System.IntPtr.Zero;
			public int destLength = 0;
			public byte[] byteArray = null;
			public int byteLength = 0;
		}

        #endregion LIBRARY LOADING AND DLLIMPORT REFERENCES

        #region Unmanaged Codec Class Specific Methods and Data
        /// <summary>
        /// Pool of buffers shared by all codec calls, created once by SetRetainedMemoryMode(true)
        /// and guarded by the lock object below. A call dequeues one entry, uses it and enqueues it
        /// again in its finally block.
        /// </summary>
        private static Queue<CodecMemoryBuffer> _memoryBufferQ = null;
        private static object _memoryBufferQueueLockObject = null;
        /// <summary>
        /// Pool size. SetRetainedMemoryMode replaces this default with 1 in a 32-bit process and 8
        /// in a 64-bit one before it fills the pool.
        /// </summary>
        private static int _maxBuffers = 4;
		/// <summary>
		/// When true, Compress and Decompress borrow from the pool instead of allocating and
		/// freeing per call. Only SetRetainedMemoryMode sets it, and only after the queue and the
		/// lock exist.
		/// </summary>
		private static bool _inRetainedMemoryMode = false;
		/// <summary>
		/// Starting size in bytes of each pooled block; 41943040 is 40 MiB. Compress and Decompress
		/// raise it to the largest byte count they see, which sizes a pool that is built
		/// afterwards.
		/// </summary>
		private static int _memoryBufferLength = 41943040; //default
								   
		public static bool IsLoaded {
			get {
				return J2KCodec._isLoaded;
			}
		}

		/// <summary>
		/// Turning the mode on builds the pool the first time only: _maxBuffers entries, each with
		/// two unmanaged blocks and one byte array of _memoryBufferLength bytes. With the default
		/// size that is 120 MiB per entry, so 960 MiB for 8 entries on 64-bit. Later calls with
		/// true find the queue already built and only set the flag; a call with false just clears
		/// the flag and leaves the pool allocated.
		/// </summary>
		public static void SetRetainedMemoryMode(bool retainedMemoryModeFlag = true) {
			CodecMemoryBuffer mb = null;
			if (retainedMemoryModeFlag) {
				if (_memoryBufferQueueLockObject == null) {
					_memoryBufferQueueLockObject = new object();
				}
				_maxBuffers = (IntPtr.Size == 4 ? 1 : 8);
				lock (_memoryBufferQueueLockObject) {
					if (_memoryBufferQ == null) {
						_memoryBufferQ = new Queue<CodecMemoryBuffer>();
						// Every entry is fully allocated up front; no entries are added to the
						// queue later.
						while (_memoryBufferQ.Count < _maxBuffers) {
							mb = new CodecMemoryBuffer();
							// initialize buffers
							mb.sourceLength = _memoryBufferLength;
							mb.destLength = _memoryBufferLength;
							mb.byteLength = _memoryBufferLength;
							// allocate
							GC.AddMemoryPressure( mb.sourceLength + mb.destLength );
							// AddMemoryPressure tells the GC about these unmanaged bytes so it can
							// schedule collections with them in mind; the matching
							// RemoveMemoryPressure happens only when Compress or Decompress
							// replaces a block.
							mb.sourcePtr = Marshal.AllocHGlobal(mb.sourceLength);
							mb.destPtr = Marshal.AllocHGlobal(mb.destLength);
							mb.byteArray = new byte[mb.byteLength];
                            _memoryBufferQ.Enqueue(mb);
                            mb = null;
						}
					}
				}
			} 
			// Set last, so a call that sees the flag true finds the queue and the lock already in
			// place.
			_inRetainedMemoryMode = retainedMemoryModeFlag;
		} //end of SetRetainedMemoryMode()

        #endregion UNMANAGED CODEC CLASS SUPPORT METHODS AND DATA

		#region Static Constructor

        /// <summary>
        /// Runs once, before the class is first used. It chooses the x86 or x64 library by pointer
        /// size and tries the runtime DLLs from the system folder. It then searches for the codec
        /// DLL under these subfolders in order: the bitness folder, lib32 or lib64, the assembly
        /// folder itself, then lib, each up to four folders upward. Failures are logged and never
        /// thrown, so the class still loads, with IsLoaded false.
        /// </summary>
        static J2KCodec() 
		{
			IntPtr j2kcPtr = System.IntPtr.Zero;
			// The assembly's own folder is the root of every search, not the current directory.
			string assyPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
			string useKDUlibName = string.Empty;
			string subDir = string.Empty;
			string searchSubDir = string.Empty;
			// IntPtr.Size is 4 in a 32-bit process and 8 in a 64-bit one.
			if (IntPtr.Size == 4) { // 32-bit
				_is32 = true;
				_is64 = false;
                useKDUlibName = _kdu_x86_filename;
                subDir = _x86_subdir;
                searchSubDir = _lib32_subdir;
            } else { // 64-bit
				_is32 = false;
				_is64 = true;
                useKDUlibName = _kdu_x64_filename;
                subDir = _x64_subdir;
                searchSubDir = _lib64_subdir;
            }

			try
			{
                // LOAD MSVC LIBRARIES
                if (!_isMSVCLoaded) 
                    _isMSVCLoaded = LoadMSVCLibraries(System.Environment.GetFolderPath(System.Environment.SpecialFolder.System));

                // LOAD CODEC LIBRARY
                foreach (string checksubdir in new string[] { subDir, searchSubDir, "", _lib_subdir })
                {
                    // Example for a 64-bit process: assemblyDir/x64/kdu_x64.dll and three parent
                    // levels, then the same for lib64, then the plain folders, then lib; the first
                    // success ends the search. Passing !_isMSVCLoaded asks for another runtime-DLL
                    // attempt only when the system-folder attempt failed.
                    j2kcPtr = LoadLibraryRecursive(useKDUlibName, assyPath, checksubdir, 4, !_isMSVCLoaded);
                    if (j2kcPtr != System.IntPtr.Zero)
                    {
                        _isLoaded = true;
                        break;
                    }
                }
			}
            catch (Exception exc)
            {
                LogWriter.LogMessage(LogEntry.LogMessageType.Verbose, _className, "Exception loading DLL: " + useKDUlibName + ". " + exc.Message);
            }

            LogWriter.LogMessage(LogEntry.LogMessageType.Verbose, _className, "FINAL CODEC LOAD RESULT: " + _isLoaded.ToString());

			// SET CODEC DATA VALUES TO USE DICOM .NET OBJECTS
			DicomGlobal.CloseFilesAfterReading = true;
			// The fragment hook is registered only when the codec loaded; CloseFilesAfterReading
			// above is set either way.
			if (_isLoaded) {
				DicomGlobal.ValidateFragments += new Action<ValidateFragmentsArgs>(ValidateJ2KFragments);
            }
        } //END OF J2KCodec() CLASS STATIC CONSTRUCTOR

	#endregion Codec Class Static Constructor

	#region DICOM.NET ValidateFragments event

        // This will trim the leading garbage off the front off the file 
        // We only look for the start of the j2k codestream at the moment
        private static void ValidateJ2KFragments( DicomObjects.EventArguments.ValidateFragmentsArgs obj )
		{
			// Only data sets whose original transfer syntax is JPEG 2000 lossless or lossy are
			// touched; any other returns with its fragments unchanged.
			if ( ! obj.DataSet.OriginalTS.Equals( DicomUIDs.TransferSyntaxes.JPEG2000Lossless.Value ) &&
			     ! obj.DataSet.OriginalTS.Equals( DicomUIDs.TransferSyntaxes.JPEG2000Lossy.Value ) ) {
				return;
			}

			// Each fragment is handled on its own. Fragments under 32 bytes are left as they are,
			// and of the rest only those that begin with a JP2 signature box are cut.
			for( int i = 0; i < obj.Fragments.Length; i++ ) {
				byte[] fragment = obj.Fragments[i];
				if ( fragment.Length < 32 ) {
					continue;
				}

				// The stream wraps the fragment array, so stream positions are byte indexes into
				// the fragment and can be used directly for the copy below.
				MemoryStream stream = new MemoryStream( fragment );
				BEBinaryReader j2kReader = new BEBinaryReader( stream );

				uint boxLength = 0;
				uint boxType = 0;
				ulong boxExtendedLength = 0;
                bool status = false;
                uint codestreamStartIndex = 0;
                ulong codestreamLength = 0;
				// In the JPEG 2000 box format a header is a 4-byte length and a 4-byte type, with
				// an 8-byte extended length following when the length is 1; a length of 0 means
				// the box runs to the end.
				status = j2kReader.ReadJ2KBox( ref boxLength, ref boxType, ref boxExtendedLength );
				
				// A fragment that begins straight with a codestream fails this test and is kept
				// whole. The seek skips the signature box's content: with a length of 12 it moves
				// 4 bytes past the 8-byte header.
				if ( status && boxType == jp2_signature_4cc ) {
					// move to next segment
					if ( boxLength == 1 )
						j2kReader.Seek( ( (long)boxExtendedLength - 16 ),  SeekOrigin.Current );
					else 
						j2kReader.Seek( (long)( boxLength - 8 ), SeekOrigin.Current);
					// ReadNextBox fills codestreamStartIndex and codestreamLength when it meets a
					// codestream box; the loop runs until a box header can no longer be read.
					while(status)
					{
						status = ReadNextBox(j2kReader, ref boxLength, ref boxType, ref boxExtendedLength, ref codestreamStartIndex, ref codestreamLength);
					}


					// The signature box has already been read, so any real codestream start is
					// above 0, and 0 means none was found. Example: a fragment of 6000 bytes with
					// codestream content starting at 85 and a stored length of 0 gives an
					// availableLength of 5915, and the new fragment holds bytes 85 to 5999.
					if ( codestreamStartIndex != 0 && codestreamStartIndex < (ulong)fragment.Length ) {
						ulong availableLength = (ulong)fragment.Length - codestreamStartIndex;
						if (codestreamLength == 0 || codestreamLength > availableLength)
							codestreamLength = availableLength;
						byte[] newFragment = new byte[ codestreamLength ];
						Buffer.BlockCopy( fragment, (int)codestreamStartIndex, newFragment, 0, (int)codestreamLength);
						obj.Fragments[i] = newFragment;
						obj.Modified = true;
						// The old basic offset table measured fragments at their former sizes, so
						// it is dropped once any fragment is shortened; Modified flags the change
						// on the event arguments.
						obj.BasicOffsetTable = null;
					}
				}
			}
		}

		/// <summary>
		/// Reads one box header and acts on its type. A codestream box records where its content
		/// starts and how long it is; a superbox is entered by reading box after box from its
		/// content; any other box is skipped by its length. Returns false once ReadJ2KBox fails,
		/// which ends the caller's loop.
		/// </summary>
		private static bool ReadNextBox(BEBinaryReader j2kReader, ref uint boxLength, ref uint boxType, ref ulong boxExtendedLength, ref uint codestreamPosition, ref ulong codestreamLength)
		{
			bool status = false;
			status = j2kReader.ReadJ2KBox( ref boxLength, ref boxType, ref boxExtendedLength );
			
			if ( status )
			{
				// box of type codestream, we've found it
				if (boxType == jp2_codestream_4cc)
				{
					// Pos here is just past the header, where the codestream bytes begin. Example:
					// a header length of 5000 gives a codestreamLength of 4992, and a length of 1
					// with an extended length of 70000 gives 69984.
					codestreamPosition = (UInt32)j2kReader.Pos;
					// The length stored here leaves out the box header; 0 (box runs to the end) is
					// kept, and the caller limits it to the bytes left in the fragment.
					codestreamLength = boxLength == 1 ? boxExtendedLength - 16 : (boxLength == 0 ? 0 : boxLength - 8UL);
				}
				// super box, search further
				else if (Enumerable.Contains(superboxes, boxType))
				{
					// The nested walk has no end bound at the superbox's length, so it carries on
					// through the boxes after the superbox as well, until a read fails; that false
					// is then returned, so every enclosing loop stops too.
					uint newBoxLength = 0;
					uint newBoxType = 0;
					ulong newBoxEL = 0;
					bool newStatus = true;
					while (newStatus)
					{
						newStatus = ReadNextBox(j2kReader, ref newBoxLength, ref newBoxType, ref newBoxEL, ref codestreamPosition, ref codestreamLength);
					}
					status = newStatus; // we have to stop the loop upon exiting
				}
				// box that is not interested, step to next one
				else
				{
					// other box of a different type, move to next box
					if ( boxLength == 1 )
						j2kReader.Seek( ( (long)boxExtendedLength - 16 ),  SeekOrigin.Current );
					else if (boxLength == 0)
						j2kReader.Seek(0, SeekOrigin.End);
					else 
						j2kReader.Seek( (long)( boxLength - 8 ), SeekOrigin.Current);
				}
			} // re-enter loop
			return status;
		}
		#endregion

	#region Codec Class Constructors

		/// <summary>
		/// All of the class's state is in static fields, so instances hold nothing of their own
		/// beyond what the base constructor sets up.
		/// </summary>
		public J2KCodec()
            : base(32, false)
		{
		}

	#endregion
 
        #region DicomCodec overrides

        /// <summary>
        /// Copies the source pixels into unmanaged memory sized by element width: 1 byte for
        /// byte[], 2 for short[] or ushort[], 4 otherwise. It gives the native compressor a
        /// destination block of the same size and writes the returned bytes to DestinationStream.
        /// Example: a 512x512 ushort[] frame is 262144 elements, so 524288 bytes for both source
        /// and destination. Any exception, including a non-zero native status, is logged and
        /// rethrown as DicomException 999.
        /// </summary>
        public override void Compress(CompressionArguments args)
        {
            int compressstatus = 0; // 0 == success, J2k.Codec DLL compress function
            int bitsStored = args.BitsStored;
            byte[] destArr = null;
            IntPtr destPtr = System.IntPtr.Zero;
            long destLen = 0;
            IntPtr srcPtr = System.IntPtr.Zero;
            long srcLen = 0;
            long localMemorySum = 0; // only used in non-retained memory mode
            
			//params for J2K codec Compressor
			short quality = 100;
			int signed = 0;
            // The native call takes 1 for signed pixel data and 0 for unsigned.
            signed = args.isSigned ? 1 : 0;
			
            CodecMemoryBuffer mb = null;

            try
            {
                // GET A CODEC MEMORY BUFFER FROM THE QUEUE (Pool)
                if (_inRetainedMemoryMode) {
                    // Busy-waits until a pool entry is free: each pass takes the lock and dequeues
                    // if an entry is there, otherwise it releases the lock and tries again. So at
                    // most as many calls as there are pool entries run at once in this mode, and
                    // the rest spin until one returns its entry.
                    while (mb == null) {
                        lock ( _memoryBufferQueueLockObject ) {
                            if (_memoryBufferQ.Count > 0) {
                                mb = _memoryBufferQ.Dequeue();
                            }
                        }
                    }
                }

                // COPY SOURCEDATA INTO WORKING MEMORY BUFFER
                if (args.SourceArray is byte[])
                {
                    srcLen = args.SourceArray.Length;
                    // _memoryBufferLength only grows; it tracks the largest byte count seen, so a
                    // pool built after this call starts at that size.
                    if (srcLen > _memoryBufferLength)
                    {
                        _memoryBufferLength = (int)srcLen;
                    }
                    if (_inRetainedMemoryMode)
                    {
                        // A pooled block smaller than the input is freed and replaced by one of
                        // exactly srcLen bytes, with the memory pressure moved to the new size; a
                        // larger block is reused as is, and only its first srcLen bytes are
                        // written.
                        if (srcLen > mb.sourceLength)
                        {
                            GC.RemoveMemoryPressure(mb.sourceLength);
                            Marshal.FreeHGlobal(mb.sourcePtr);
                            mb.sourcePtr = IntPtr.Zero;
                            mb.sourceLength = (int)srcLen;
                            GC.AddMemoryPressure(mb.sourceLength);
                            mb.sourcePtr = Marshal.AllocHGlobal(mb.sourceLength);
                        }
                        srcPtr = mb.sourcePtr;
                    }
                    else
                    {
                        // Per-call mode adds every byte it registers with the GC to
                        // localMemorySum, so the finally block can remove exactly that amount.
                        localMemorySum += srcLen;
                        GC.AddMemoryPressure(srcLen);
                        srcPtr = Marshal.AllocHGlobal((int)srcLen);
                    }
                    Marshal.Copy((byte[])args.SourceArray, 0, srcPtr, (args.SourceArray.Length));
                }
                else if (args.SourceArray is ushort[])
                {
                    // ushort[] and short[] both take two bytes per element.
                    srcLen = args.SourceArray.Length * 2;
                    if (srcLen > _memoryBufferLength)
                    {
                        _memoryBufferLength = (int)srcLen;
                    }
                    if (_inRetainedMemoryMode)
                    {
                        if (srcLen > mb.sourceLength)
                        {
                            GC.RemoveMemoryPressure(mb.sourceLength);
                            Marshal.FreeHGlobal(mb.sourcePtr);
                            mb.sourcePtr = IntPtr.Zero;
                            mb.sourceLength = (int)srcLen;
                            GC.AddMemoryPressure(mb.sourceLength);
                            mb.sourcePtr = Marshal.AllocHGlobal(mb.sourceLength);
                        }
                        srcPtr = mb.sourcePtr;
                    }
                    else
                    {
                        localMemorySum += srcLen;
                        GC.AddMemoryPressure(srcLen);
                        srcPtr = Marshal.AllocHGlobal((int)srcLen);
                    }
                    // The runtime allows a ushort[] to be treated as short[] because the element
                    // sizes match, so this short[] overload copies the raw 16-bit values
                    // unchanged.
                    Marshal.Copy((short[])args.SourceArray, 0, srcPtr, (args.SourceArray.Length));
                }
                else if (args.SourceArray is short[])
                {
                    srcLen = args.SourceArray.Length * 2;
                    if (srcLen > _memoryBufferLength)
                    {
                        _memoryBufferLength = (int)srcLen;
                    }
                    if (_inRetainedMemoryMode)
                    {
                        if (srcLen > mb.sourceLength)
                        {
                            GC.RemoveMemoryPressure(mb.sourceLength);
                            Marshal.FreeHGlobal(mb.sourcePtr);
                            mb.sourcePtr = IntPtr.Zero;
                            mb.sourceLength = (int)srcLen;
                            GC.AddMemoryPressure(mb.sourceLength);
                            mb.sourcePtr = Marshal.AllocHGlobal(mb.sourceLength);
                        }
                        srcPtr = mb.sourcePtr;
                    }
                    else
                    {
                        localMemorySum += srcLen;
                        GC.AddMemoryPressure(srcLen);
                        srcPtr = Marshal.AllocHGlobal((int)srcLen);
                    }
                    Marshal.Copy((short[])args.SourceArray, 0, srcPtr, (args.SourceArray.Length));
                }
                else
                {
                    // Any other array type is taken as 32-bit elements and copied through the
                    // int[] overload, so the array must be castable to int[].
                    srcLen = args.SourceArray.Length * 4;
                    if (srcLen > _memoryBufferLength)
                    {
                        _memoryBufferLength = (int)srcLen;
                    }
                    if (_inRetainedMemoryMode)
                    {
                        if (srcLen > mb.sourceLength)
                        {
                            GC.RemoveMemoryPressure(mb.sourceLength);
                            Marshal.FreeHGlobal(mb.sourcePtr);
                            mb.sourcePtr = IntPtr.Zero;
                            mb.sourceLength = (int)srcLen;
                            GC.AddMemoryPressure(mb.sourceLength);
                            mb.sourcePtr = Marshal.AllocHGlobal(mb.sourceLength);
                        }
                        srcPtr = mb.sourcePtr;
                    }
                    else
                    {
                        localMemorySum += srcLen;
                        GC.AddMemoryPressure(srcLen);
                        srcPtr = Marshal.AllocHGlobal((int)srcLen);
                    }
                    Marshal.Copy((int[])args.SourceArray, 0, srcPtr, (args.SourceArray.Length));
                }

                // ADJUST JPEG2K CODEC BUFFER SIZE
                destLen = srcLen; // all data will somehow be shrunk

                // ADJUST JPEG2K CODEC RETURNDATA DESTINATION BUFFER SIZE
                if (_inRetainedMemoryMode)
                {
                    // destLen starts equal to srcLen, so the destination block is as large as the
                    // raw pixels. The pointer and the length go to the native call by ref, and the
                    // copy below uses whatever values come back.
                    if (destLen > mb.destLength)
                    {
                        GC.RemoveMemoryPressure(mb.destLength);
                        Marshal.FreeHGlobal(mb.destPtr);
                        mb.destPtr = IntPtr.Zero;
                        mb.destLength = (int)destLen;
                        GC.AddMemoryPressure(mb.destLength);
                        mb.destPtr = Marshal.AllocHGlobal(mb.destLength);
                    }
                    destPtr = mb.destPtr;
                }
                else
                {
                    localMemorySum += destLen;
                    GC.AddMemoryPressure(destLen);
                    destPtr = Marshal.AllocHGlobal((int)destLen);
                }
                // A missing or zero Quality becomes 100; any other value is cast to short and
                // passed on, so for example 80 stays 80.
                if ((args.Quality == null) || (((int)args.Quality) == 0))
                {
                    quality = 100;
                }
                else
                {
                    quality = (short)((int)args.Quality);
                }

                // INVOKE COMPRESS
                if (_is32) 
                {
                    // Height is passed as rows and Width as columns, followed by Planes as samples
                    // per pixel and BitsStored as precision.
                    compressstatus = _j2k_compress_frame_x86(
                    srcPtr,
                    args.Size.Height,
					args.Size.Width,
					args.Planes,
					bitsStored,
					signed,
                    quality,
                    ref destPtr,
                    ref destLen,
                    IntPtr.Zero);
                }
                else if (_is64) 
                {
                    compressstatus = _j2k_compress_frame_x64(
                    srcPtr,
                    args.Size.Height,
					args.Size.Width,
					args.Planes,
					bitsStored,
					signed,
                    quality,
                    ref destPtr,
                    ref destLen,
                    IntPtr.Zero);
                }

                // Any non-zero status counts as failure; the DicomException thrown here is caught
                // by the catch below and wrapped again.
                if (compressstatus != 0)
                {
                    System.Console.WriteLine("J2k.Codec <<< _j2k_compress_frame_x64 failed! status: {0}", compressstatus);
                    throw new DicomException(999, string.Format("J2k.Codec <<< _j2k_compress_frame_x64 failed! status: {0}", compressstatus));
                }

                // USE DESTINATION BUFFER DIRECTLY
                if (_inRetainedMemoryMode)
                {
                    // The pooled byte array is grown to at least destLen bytes and may be longer,
                    // which is why the copy and the stream write both use destLen instead of the
                    // array length.
                    if (destLen > mb.byteLength)
                    {
                        mb.byteLength = (int)destLen;
                        mb.byteArray = new byte[mb.byteLength];
                    }
                    destArr = mb.byteArray;
                }
                else 
                {
                    destArr = new byte[destLen];
                }
			    Marshal.Copy(destPtr, destArr, 0, (int)destLen);
				args.DestinationStream.Write(destArr, 0, (int)destLen);

            }
            catch (Exception ex)
            {
                // Every failure, native or managed, leaves this method as DicomException with code
                // 999 and the full text of the original exception as its message.
                Console.WriteLine("J2k.Codec <<< Exception caught during Compress!\n{0}", ex.ToString());
                LogWriter.LogMessage(LogEntry.LogMessageType.Error, _className, string.Format("J2k.Codec <<< Exception caught during Compress!\n{0}", ex.ToString()));
                throw new DicomException(999, ex.ToString());
            }
            finally
            {
                // Runs on success and on failure alike. In pooled mode the entry goes back on the
                // queue for the next waiting call and nothing is freed; in per-call mode both
                // unmanaged blocks are freed and the pressure added in this call is removed.
                if (_inRetainedMemoryMode) 
                {
					if (mb != null) {
						lock ( _memoryBufferQueueLockObject ) {
							_memoryBufferQ.Enqueue(mb);
							mb = null;
						}
					}
					destPtr = IntPtr.Zero;  // clear reference to buffers
					srcPtr = IntPtr.Zero;
				} else {
					if (destPtr != IntPtr.Zero) {
						Marshal.FreeHGlobal(destPtr);  //free unmanaged memory back to OS
						destPtr = IntPtr.Zero;
					}
					if (srcPtr != IntPtr.Zero) {
						Marshal.FreeHGlobal(srcPtr);  //free unmanaged memory back to OS
						srcPtr = IntPtr.Zero;
					}
					GC.RemoveMemoryPressure(localMemorySum);
					if (destArr != null) {
						destArr = null;  // clears the reference so GC can now find out that byte[] can be discarded
					}
				}
            }
			
		} // end of Compress()


        /// <summary>
        /// Prepares the data set before compression. Colour input is asked for as RGB, and a
        /// 3-plane image gets YBR_ICT for the lossy transfer syntax or YBR_RCT for any other, the
        /// names for JPEG 2000's irreversible and reversible colour transforms. Lossy output is
        /// also labelled with the method ISO_15444_1. Example: a 3-plane RGB frame going to JPEG
        /// 2000 lossless ends up with PhotometricInterpretation YBR_RCT.
        /// </summary>
        public override void PrepareFunction(ModificationArguments args)
        {
            DicomDataSet ds = args.DataSet;
            // Any interpretation not starting with MONO, such as RGB or PALETTE COLOR, gets
            // RequestedColourSpace RGB; MONOCHROME1 and MONOCHROME2 are left alone.
            if (!args.PhotometricInterpretation.StartsWith("MONO"))
            {
				args.RequestedColourSpace = "RGB";
            }
            if (args.OutputTransferSyntax.Equals(DicomUIDs.TransferSyntaxes.JPEG2000Lossy.Value))
            {
                args.LossyDescription = "JPEG 2000";
                args.LossyMethod = "ISO_15444_1";
                if (args.Planes == 3) // Color image data
                {
                    ds.Add(Keyword.PhotometricInterpretation, "YBR_ICT");
                }
            }
            else
            {
                if (args.Planes == 3) // Color image data
                {
                    ds.Add(Keyword.PhotometricInterpretation, "YBR_RCT");
                }
            }
        }

        /// <summary>
        /// Tells the library which Photometric Interpretation decompressed pixels have: any YBR
        /// value, such as the YBR_ICT or YBR_RCT written by PrepareFunction, maps to RGB, and
        /// anything else, such as MONOCHROME2, is returned as stored.
        /// </summary>
        public override string DecompressedPhotmetricInterpretation(DicomDataSet parent)
        {
            string photometricInterpretation = parent.Value(Keyword.PhotometricInterpretation).ToString();
            if (photometricInterpretation.StartsWith("YBR"))
            {
                photometricInterpretation = "RGB";
            }
            return photometricInterpretation;
        }

        /// <summary>
        /// Works like Compress in reverse. It sizes the output block from the destination array at
        /// 1, 2 or 4 bytes per element, copies the whole source stream into unmanaged memory, calls
        /// the native decompressor and copies its output into DestinationArray. Example: a 256x256
        /// single-plane short[] destination needs 131072 bytes. Buffers come from the pool or from
        /// per-call allocations as in Compress, and failures become DicomException 999.
        /// </summary>
        public override void Decompress(DecompressionArguments args)
        {
			int decompressstatus = 0;
			long destLen = 0;
            IntPtr destPtr = IntPtr.Zero;
            long srcLen = 0;
            IntPtr srcPtr = IntPtr.Zero;
            int signed = 0;
            signed = args.isSigned ? 1 : 0;

            //params for J2K codec Decompressor
            int colorModel = 0;
            // This default of 8 is replaced by args.BitsStored before the native call.
            int bitsStored = 8;
            
            long localMemorySum = 0; // only used in non-retained memory mode

            CodecMemoryBuffer mb = null;
            try
            {
                // GET CODEC BUFFER FROM POOL (FIFO QUEUE)
                if (_inRetainedMemoryMode) {
                    // Same spin-wait for a free pool entry as in Compress.
                    while (mb == null) {
                        lock ( _memoryBufferQueueLockObject ) {
                            if (_memoryBufferQ.Count > 0) {
                                mb = _memoryBufferQ.Dequeue();
                            }
                        }
                    }
                }

                // GET RAW STREAM
                if (args.DestinationArray is byte[])
                {
                    destLen = args.DestinationArray.Length;
                } 
                else if (args.DestinationArray is ushort[] || args.DestinationArray is short[])
                {
                    destLen = args.DestinationArray.Length * 2;
                } 
                else
                {
                    destLen = args.DestinationArray.Length * 4;
                }
                bitsStored = args.BitsStored;
                // Only the destination size feeds _memoryBufferLength here; the source size does
                // not.
                if (destLen > _memoryBufferLength)
                {
                    _memoryBufferLength = (int)destLen;
                }
                // srcLen is the stream's full length, so the whole stream is passed whatever its
                // current position.
                srcLen = args.SourceStream.Length;

                // ADJUST JPEG2K CODEC BUFFER SIZE
                if (_inRetainedMemoryMode)
                {
                    if (srcLen > mb.sourceLength)
                    {
                        GC.RemoveMemoryPressure(mb.sourceLength);
                        Marshal.FreeHGlobal(mb.sourcePtr);
                        mb.sourcePtr = IntPtr.Zero;
                        mb.sourceLength = (int)srcLen;
                        GC.AddMemoryPressure(mb.sourceLength);
                        mb.sourcePtr = Marshal.AllocHGlobal(mb.sourceLength);
                    }
                    srcPtr = mb.sourcePtr;
                }
                else
                {
                    localMemorySum += srcLen;
                    GC.AddMemoryPressure(srcLen);
                    srcPtr = Marshal.AllocHGlobal((int)srcLen);
                }
                // ToArray returns the MemoryStream's entire contents whatever its position, so
                // this path needs no seek.
                if (args.SourceStream is MemoryStream)
                {
                    Marshal.Copy(((MemoryStream)(args.SourceStream)).ToArray(), 0, srcPtr, (int)srcLen);
                } 
                else if (_inRetainedMemoryMode)
                {
                    // Other stream types are read from position 0 into the pooled byte array,
                    // which is grown first if it is too small, and then copied out.
                    if (srcLen > mb.byteLength)
                    {
                        mb.byteLength = (int)srcLen;
                        mb.byteArray = new byte[mb.byteLength];
                    }
                    args.SourceStream.Seek(0, SeekOrigin.Begin);
                    // ReadExactly reads until all srcLen bytes are in, however few a stream gives
                    // per call. Only the pooled array's first srcLen bytes are copied.
                    args.SourceStream.ReadExactly(mb.byteArray, 0, (int)srcLen);
                    Marshal.Copy(mb.byteArray, 0, srcPtr, (int)srcLen);
                }
                else
                {
                    // Per-call mode reads into a fresh array of exactly srcLen bytes.
                    byte[] internalBuff = new byte[srcLen];
                    args.SourceStream.Seek(0, SeekOrigin.Begin);
                    args.SourceStream.ReadExactly(internalBuff, 0, (int)srcLen);
                    Marshal.Copy(internalBuff, 0, srcPtr, (int)srcLen);
                }

                // ADJUST JPEG2K CODEC RETURNDATA DESTINATION BUFFER SIZE
                if (_inRetainedMemoryMode)
                {
                    // As in Compress, a pooled destination smaller than destLen is replaced; the
                    // native call gets destPtr and destLen by ref.
                    if (destLen > mb.destLength)
                    {
                        GC.RemoveMemoryPressure(mb.destLength);
                        Marshal.FreeHGlobal(mb.destPtr);
                        mb.destPtr = IntPtr.Zero;
                        mb.destLength = (int)destLen;
                        GC.AddMemoryPressure(mb.destLength);
                        mb.destPtr = Marshal.AllocHGlobal(mb.destLength);
                    }
                    destPtr = mb.destPtr;
                }
                else
                {
                    localMemorySum += destLen;
                    GC.AddMemoryPressure(destLen);
                    destPtr = Marshal.AllocHGlobal((int)destLen);
                }

				if (_is32) {
					decompressstatus = _j2k_decompress_frame_x86(
						srcPtr, 
						srcLen, 
						ref destPtr, 
						ref destLen, 
						ref colorModel, 
						args.Planes,
						bitsStored,
						signed, 
						IntPtr.Zero
						);
				} else if (_is64) {
					decompressstatus = _j2k_decompress_frame_x64(
						srcPtr, 
						srcLen, 
						ref destPtr, 
						ref destLen, 
						ref colorModel, 
						args.Planes,
						bitsStored,
						signed, 
						IntPtr.Zero
						);
				}
				// A non-zero native status is failure, and the catch below rethrows it as
				// DicomException 999.
				if (decompressstatus != 0)
                {
                    System.Console.WriteLine("J2k.Codec <<< _j2k_decompress_frame failed! status: {0}", decompressstatus);
                    throw new DicomException(999, string.Format("J2k.Codec <<< _j2k_decompress_frame failed! status: {0}", decompressstatus));
				} 

				// The copy count is the destination array's element count, the same size destLen
				// was computed from before the call.
				if (args.DestinationArray is byte[])
				{
					Marshal.Copy(destPtr, (byte[])(args.DestinationArray), 0, (args.DestinationArray.Length));
				} 
				else if (args.DestinationArray is ushort[] || args.DestinationArray is short[])
				{
					// ushort[] destinations go through the short[] overload, as in Compress.
					Marshal.Copy(destPtr, (short[])(args.DestinationArray), 0, (args.DestinationArray.Length));
				} 
				else
				{
					Marshal.Copy(destPtr, (int[])(args.DestinationArray), 0, (args.DestinationArray.Length));
				}
			}
            catch (Exception ex)
            {
                System.Console.WriteLine("J2k.Codec <<< Exception caught during Decompress!\n{0}", ex.ToString());
                LogWriter.LogMessage(LogEntry.LogMessageType.Error, _className, string.Format("J2k.Codec <<< Exception caught during Decompress!\n{0}", ex.ToString()));
                throw new DicomException(999, ex.ToString());
            }
            finally
            {
                // Same clean-up as in Compress: a pooled entry returns to the queue, while
                // per-call blocks are freed and their registered pressure is removed.
                if (_inRetainedMemoryMode) 
                {
					if (mb != null) {
						lock ( _memoryBufferQueueLockObject ) {
							_memoryBufferQ.Enqueue(mb);
                            mb = null;
                        }
                    }
                    srcPtr = IntPtr.Zero; //clear reference
                    destPtr = IntPtr.Zero;
                }
                else
                {
                    if (srcPtr != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(srcPtr); //release unmanaged memory to OS
                        srcPtr = IntPtr.Zero;
                    }
                    if (destPtr != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(destPtr); //release unmanaged memory to OS
                        destPtr = IntPtr.Zero;
                    }
                    GC.RemoveMemoryPressure(localMemorySum);
                }
            }
        }

        #endregion DicomCodec overrides
    }
}
