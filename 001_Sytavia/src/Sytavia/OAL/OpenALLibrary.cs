/*
 * Declares P/Invoke bindings for the OpenAL library and the ALUT helper library, with OpenAL enum
 * values as integer constants. Callers open a device, create a context and make it current,
 * generate sources and buffers, fill the buffers, and attach and play them through the parameter
 * setters. Some functions have two overloads over one native entry point, so callers can pass
 * either a managed array or a raw pointer such as IntPtr.Zero.
 */
using System;
using System.Runtime.InteropServices;


namespace Sytavia.OAL
{
    /// <summary>
    /// A P/Invoke wrapper for the OpenAL interface.
    /// </summary>

	public class OpenALLibrary
	{
		#region Constants
		/// <summary>
		/// The values match the OpenAL and ALC header enums. They are passed as the param, format
		/// or state arguments of the functions below.
		/// </summary>
		public const int AL_NONE = 0;
		public const int AL_FALSE = 0;
		public const int AL_TRUE = 1;
		public const int AL_SOURCE_RELATIVE = 0x202;
		public const int AL_CONE_INNER_ANGLE = 0x1001;
		public const int AL_CONE_OUTER_ANGLE = 0x1002;
		public const int AL_PITCH = 0x1003;
		public const int AL_POSITION = 0x1004;
		public const int AL_DIRECTION = 0x1005;
		public const int AL_VELOCITY = 0x1006;
		public const int AL_LOOPING = 0x1007;
		public const int AL_BUFFER = 0x1009;
		public const int AL_GAIN = 0x100A;
		public const int AL_MIN_GAIN = 0x100D;
		public const int AL_MAX_GAIN = 0x100E;
		public const int AL_ORIENTATION = 0x100F;
		public const int AL_SOURCE_STATE = 0x1010;
		/// <summary>
		/// AL_INITIAL through AL_STOPPED are the values alGetSourcei reports for AL_SOURCE_STATE.
		/// </summary>
		public const int AL_INITIAL = 0x1011;
		public const int AL_PLAYING = 0x1012;
		public const int AL_PAUSED = 0x1013;
		public const int AL_STOPPED = 0x1014;
		public const int AL_BUFFERS_QUEUED = 0x1015;
		public const int AL_BUFFERS_PROCESSED = 0x1016;
		public const int AL_SEC_OFFSET = 0x1024;
		public const int AL_SAMPLE_OFFSET = 0x1025;
		public const int AL_BYTE_OFFSET = 0x1026;
		public const int AL_SOURCE_TYPE = 0x1027;
		public const int AL_STATIC = 0x1028;
		public const int AL_STREAMING = 0x1029;
		public const int AL_UNDETERMINED = 0x1030;
		/// <summary>
		/// Buffer formats for alBufferData, giving the channel count and either 8 or 16 bits per
		/// sample.
		/// </summary>
		public const int AL_FORMAT_MONO8 = 0x1100;
		public const int AL_FORMAT_MONO16 = 0x1101;
		public const int AL_FORMAT_STEREO8 = 0x1102;
		public const int AL_FORMAT_STEREO16 = 0x1103;
		public const int AL_REFERENCE_DISTANCE = 0x1020;
		public const int AL_ROLLOFF_FACTOR = 0x1021;
		public const int AL_CONE_OUTER_GAIN = 0x1022;
		public const int AL_MAX_DISTANCE = 0x1023;
		public const int AL_FREQUENCY = 0x2001;
		public const int AL_BITS = 0x2002;
		public const int AL_CHANNELS = 0x2003;
		public const int AL_SIZE = 0x2004;
		public const int AL_UNUSED = 0x2010;
		public const int AL_PENDING = 0x2011;
		public const int AL_PROCESSED = 0x2012;
		public const int AL_NO_ERROR = 0;
		public const int AL_INVALID_NAME = 0xA001;
		public const int AL_INVALID_ENUM = 0xA002;
		public const int AL_INVALID_VALUE = 0xA003;
		public const int AL_INVALID_OPERATION = 0xA004;
		public const int AL_OUT_OF_MEMORY = 0xA005;
		public const int AL_VENDOR = 45057;
		public const int AL_VERSION = 45058;
		public const int AL_RENDERER = 45059;
		public const int AL_EXTENSIONS = 45060;
		public const int AL_DOPPLER_FACTOR = 49152;
		public const int AL_DOPPLER_VELOCITY = 49153;
		public const int AL_SPEED_OF_SOUND = 49155;
		public const int AL_DISTANCE_MODEL = 53248;
		public const int AL_INVERSE_DISTANCE = 53249;
		public const int AL_INVERSE_DISTANCE_CLAMPED = 53250;
		public const int AL_LINEAR_DISTANCE = 53251;
		public const int AL_LINEAR_DISTANCE_CLAMPED = 53252;
		public const int AL_EXPONENT_DISTANCE = 53253;
		public const int AL_EXPONENT_DISTANCE_CLAMPED = 53254;
		#endregion

		const string libname = "OpenAL32.dll";
        public const string ALUTLibname = "alut.dll";

        
        [DllImport(libname, EntryPoint = "alcOpenDevice")]
        public static extern IntPtr alcOpenDevice([MarshalAs(UnmanagedType.LPStr)] string deviceSpecifier);

        /// <summary>
        /// Same native function, taking a raw pointer so that IntPtr.Zero can be passed to open the
        /// default device.
        /// </summary>
        [DllImport(libname, EntryPoint = "alcOpenDevice")]
        public static extern IntPtr alcOpenDevice(IntPtr deviceSpecifier);

        [DllImport(libname)]
        public static extern IntPtr alcCreateContext(IntPtr deviceHandle,[MarshalAs(UnmanagedType.LPArray)] int[] attrList);

        /// <summary>
        /// The pointer overload lets IntPtr.Zero be passed when no attributes are wanted. The array
        /// overload expects a zero-terminated list of key/value pairs.
        /// </summary>
        [DllImport(libname)]
        public static extern IntPtr alcCreateContext(IntPtr deviceHandle, IntPtr attrList);

        /// <summary>
        /// Returns the native ALC boolean as a byte: nonzero on success, zero on failure.
        /// </summary>
        [DllImport(libname)]
        public static extern byte alcMakeContextCurrent(IntPtr context);

        [DllImport(libname)]
        public static extern void alcDestroyContext(IntPtr context);

        [DllImport(libname)]
        public static extern byte alcCloseDevice(IntPtr deviceHandle);

        /// <summary>
        /// Writes into the first element of value, so the array needs at least one element. The out
        /// overload below binds the same entry point.
        /// </summary>
        [DllImport(libname)]
        public static extern void alGetSourcei(uint sid, int param, [MarshalAs(UnmanagedType.LPArray)] int[] value);

        [DllImport(libname, EntryPoint = "alGetSourcei")]
        public static extern void alGetSourcei(uint sid, int param, out int value );

        /// <summary>
        /// Fills sources with n new source names, so the array must hold at least n elements.
        /// </summary>
        [DllImport(libname)]
        public static extern void alGenSources(int n, [MarshalAs(UnmanagedType.LPArray)] uint[] sources);

        /// <summary>
        /// Returns the current error flag and clears it, so each error is reported once.
        /// </summary>
        [DllImport(libname)]
        public static extern int alGetError();

        [DllImport(libname)]
        public static extern void alSourcei(uint sid, int param, int value);

        [DllImport(libname)]
        public static extern void alSource3f(uint sid, int param, float value1, float value2, float value3);

        [DllImport(libname)]
        public static extern void alSourcef(uint sid, int param, float value);

        [DllImport(libname)]
        public static extern void alGenBuffers(int n, [MarshalAs(UnmanagedType.LPArray)] uint[] buffers);

        [DllImport(libname)]
        public static extern void alGenBuffers(int n, out uint buffers);

        /// <summary>
        /// Copies size bytes from data into buffer bid. The data must be valid memory, such as a
        /// pinned array, for the duration of the call. freq is the sample rate in hertz.
        /// </summary>
        [DllImport(libname)]
        public static extern void alBufferData(uint bid, int format, IntPtr data, int size, int freq );

        [DllImport(libname)]
        public static extern void alSourcePlay(uint sid);

		[DllImport( libname )]
		public static extern void alSourceStop( uint sid );

		[DllImport( libname )]
		public static extern void alSourceRewind( uint sid );

        /// <summary>
        /// The listener setters mirror the source setters but act on the single listener of the
        /// current context.
        /// </summary>
        [DllImport(libname)]
        public static extern void alListenerf( int param, float value );

        [DllImport(libname)]
        public static extern void alListener3f(int param, float value1, float value2, float value3);

        [DllImport(libname)]
        public static extern void alListenerfv( int param, [MarshalAs(UnmanagedType.LPArray)] float[] values );

        [DllImport(libname)]
        public static extern void alListeneri( int param, int value );

        [DllImport(libname)]
        public static extern void alListener3i(int param, int value1, int value2, int value3);

        [DllImport(libname)]
        public static extern void alListeneriv(int param, [MarshalAs(UnmanagedType.LPArray)] int[] values);
		#region Alut functions
		
		/// <summary>
		/// Loads a sound file into a new buffer and returns its name, or AL_NONE if loading fails.
		/// </summary>
		[DllImport( ALUTLibname )]
        public static extern uint alutCreateBufferFromFile( [MarshalAs(UnmanagedType.LPStr)] string fileName );

		/// <summary>
		/// Same as above, but decodes length bytes of file contents that are already in memory at
		/// data.
		/// </summary>
		[DllImport( ALUTLibname )]
        public static extern uint alutCreateBufferFromFileImage( IntPtr data, uint length );

        /// <summary>
        /// Initializes ALUT without creating a context, for use when the context is set up through
        /// the alc calls. IntPtr.Zero can be passed for both arguments.
        /// </summary>
        [DllImport(ALUTLibname)]
        public static extern byte alutInitWithoutContext(IntPtr argcp, IntPtr argv);
        #endregion
      
	}

}
