/*
 * Managed bindings for the native AVAPIs audio/video library, called with the cdecl convention.
 * The constants name the int results the externs return, with 0 meaning no error. Configuration
 * types are marshaled by layout into the start calls, and frame and audio calls exchange
 * caller-owned byte buffers whose headers match the frame info structs.
 */
using System;
using System.Runtime.InteropServices;

namespace AlmeLio.P2P
{
  /* this class used to storage the c interface */
  public static class AVAPIs
  {
    /// <summary>
    /// Library name the runtime's native loader resolves for every DllImport below, so all these
    /// externs bind to one binary.
    /// </summary>
    private const string AVAPILibrary = "AVAPIs";
    public const int AV_MAX_IOCTRL_DATA_SIZE = 1024;
    public const int AV_MAX_AUDIO_DATA_SIZE = 1280;
    public const int AV_ER_NoERROR = 0;
    /// <summary>
    /// Named failures run consecutively from -20000 to -20024, one step apart; for example -20011
    /// is AV_ER_TIMEOUT.
    /// </summary>
    public const int AV_ER_INVALID_ARG = -20000;
    public const int AV_ER_BUFPARA_MAXSIZE_INSUFF = -20001;
    public const int AV_ER_EXCEED_MAX_CHANNEL = -20002;
    public const int AV_ER_MEM_INSUFF = -20003;
    public const int AV_ER_FAIL_CREATE_THREAD = -20004;
    public const int AV_ER_EXCEED_MAX_ALARM = -20005;
    public const int AV_ER_EXCEED_MAX_SIZE = -20006;
    public const int AV_ER_SERV_NO_RESPONSE = -20007;
    public const int AV_ER_CLIENT_NO_AVLOGIN = -20008;
    public const int AV_ER_WRONG_VIEWACCorPWD = -20009;
    public const int AV_ER_INVALID_SID = -20010;
    public const int AV_ER_TIMEOUT = -20011;
    public const int AV_ER_DATA_NOREADY = -20012;
    public const int AV_ER_INCOMPLETE_FRAME = -20013;
    public const int AV_ER_LOSED_THIS_FRAME = -20014;
    public const int AV_ER_SESSION_CLOSE_BY_REMOTE = -20015;
    public const int AV_ER_REMOTE_TIMEOUT_DISCONNECT = -20016;
    public const int AV_ER_SERVER_EXIT = -20017;
    public const int AV_ER_CLIENT_EXIT = -20018;
    public const int AV_ER_NOT_INITIALIZED = -20019;
    public const int AV_ER_CLIENT_NOT_SUPPORT = -20020;
    public const int AV_ER_SENDIOCTRL_ALREADY_CALLED = -20021;
    public const int AV_ER_SENDIOCTRL_EXIT = -20022;
    public const int AV_ER_NO_PERMISSION = -20023;
    public const int AV_ER_WRONG_ACCPWD_LENGTH = -20024;

    public enum AVIOCtrlType
    {
      /// <summary>
      /// 0x00FF is 255, so this inner type sits just below the first user-defined type at 256.
      /// </summary>
      IOTYPE_INNER_SND_DATA_DELAY = 0x00FF,
      IOTYPE_USER_DEFINED_START = 256
    }

    public enum AV_RESET_TARGET : int
    {
      RESET_VIDEO, RESET_AUDIO, RESET_ALL
    }

    /// <summary>
    /// As a class it reaches native code as a pointer without ref and may be null; sequential
    /// layout keeps the declared field order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class AVServStartInConfig
    {
      public uint cb;

      public byte iotc_channel_id;

      public uint iotc_session_id;

      public int resend;

      //1:enable DTLSv1.2 on AVAPI level;
      //0:disable DTLSv1.2 on AVAPI level, but you have to enable DTLSv1.2 on IOTCAPI
      public uint security_mode;

      public uint server_type;

      public uint timeout_sec;

      //the callback function for password authentication
      public IntPtr password_auth;
    }

    /// <summary>
    /// Size is 4 + 256 + 4 + 4 + 4 = 272 bytes, and the array field is copied inline as exactly 256
    /// bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class AVServStartOutConfig
    {
      public uint cb;
      [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
      public byte[] account_or_identity;
      public uint auth_type;
      public int resend;
      public int two_way_streaming;
    }

    /// <summary>
    /// To store this in password_auth, a delegate instance is turned into a function pointer and
    /// must stay referenced while native code may call it.
    /// </summary>
    public delegate int avPasswordAuthFn(string str, string[] strArrPtr);

    /// <summary>
    /// Without a StructLayout attribute a C# struct still defaults to sequential layout; the LPStr
    /// fields marshal as pointers to ANSI strings rather than inline text.
    /// </summary>
    public struct AVClientStartInConfig
    {
      public uint cb;
      public uint iotc_session_id;
      public byte iotc_channel_id;
      public uint timeout_sec;
      [MarshalAs(UnmanagedType.LPStr)]
      public string account_or_identity;
      [MarshalAs(UnmanagedType.LPStr)]
      public string password_or_token;
      public int resend;
      public uint security_mode;
      public uint auth_type;
      public int sync_recv_data;
      [MarshalAs(UnmanagedType.LPStr)]
      public string dtls_cipher_suites;
    }

    public struct AVClientStartOutConfig
    {
      public uint cb;
      public uint server_type;
      public int resend;
      public int two_way_streaming;
      public int sync_recv_data;
      public uint security_mode;
    }

    /// <summary>
    /// Both configs are passed by ref, so native code gets their addresses and whatever it writes
    /// into the out config comes back to the caller's struct.
    /// </summary>
    [DllImport(AVAPILibrary,
       CallingConvention = CallingConvention.Cdecl)]
    public static extern int avClientStartEx(ref AVClientStartInConfig in_config, ref AVClientStartOutConfig out_config);

    [DllImport(AVAPILibrary, CallingConvention = CallingConvention.Cdecl)]
    public static extern int avInitialize(int nMaxChannelNum);

    [DllImport(AVAPILibrary, CallingConvention = CallingConvention.Cdecl)]
    public static extern int av_client_stop(int channelNum);

    /// <summary>
    /// pIOCtrlBuf reaches native code as a pointer to the array data, and nIOCtrlDataSize says how
    /// many bytes to read, so it must not exceed the array length.
    /// </summary>
    [DllImport(AVAPILibrary, CallingConvention = CallingConvention.Cdecl)]
    public static extern int avSendIOCtrl(
      int nAVCanal,
      uint nIOCtrlType,
      byte[] pIOCtrlBuf,
      int nIOCtrlDataSize);

    /// <summary>
    /// The buffer is a raw address, so the caller allocates and frees unmanaged memory of at least
    /// nIOCtrlMaxDataSize bytes; nIOCtrlType is ref so native code can write it back.
    /// </summary>
    [DllImport(AVAPILibrary, CallingConvention = CallingConvention.Cdecl)]
    public static extern int avRecvIOCtrl(int nAVChan, ref uint nIOCtrlType, nint pIOCtrlBuf, int nIOCtrlMaxDataSize, uint nTimeout);

    [DllImport(AVAPILibrary,
      CallingConvention = CallingConvention.Cdecl)]
    public static extern int avClientSetRecvBufMaxSize(
      int nAVChan,
      uint maxBufSize);

    /// <summary>
    /// 主动線上視訊API, 若緩衝區有影像資料返回0，反之返回AV_ER_DATA_NOREADY。
    /// 獲取出來的resend flag有三種, 0:none do re-send; 1:Host sent this frame agin; 2: Guest Request again。  
    /// </summary>
    [DllImport(AVAPILibrary, CallingConvention = CallingConvention.Cdecl)]
    public static extern int avRecvFrameData2(
      int av_chan_id, 
      byte[] frame_data, 
      int frame_data_max_len, 
      out int frame_data_actual_len, 
      out int frame_data_expected_len, 
      byte[] frame_info, 
      int frame_info_max_len, 
      out int frame_info_actual_len, 
      out uint frame_index);

    /// <summary>
    /// Byte arrays are pinned during the call, so audio data and frame info written by native code
    /// land directly in the caller's arrays; their lengths are passed separately.
    /// </summary>
    [DllImport(AVAPILibrary, CallingConvention = CallingConvention.Cdecl)]
    public static extern int avRecvAudioData(int av_chan_id, byte[] frame_data, int audio_data_max_len, byte[] frame_info, int frame_info_max_len, out uint frame_index);

    [DllImport(AVAPILibrary, CallingConvention = CallingConvention.Cdecl)]
    public static extern int avCheckAudioBuf(int av_chan_id);

    [DllImport(AVAPILibrary, CallingConvention = CallingConvention.Cdecl)]
    public static extern int avSendAudioData(
      int nAVCanal,
      byte[] pAVFrameData,
      int nFrameDataSize,
      byte[] pFrmInfoBuf,
      int nFrmInfoBufSize);

    /// <summary>
    /// Private binding under a distinct managed name; EntryPoint keeps the native symbol
    /// avServStartEx, and [In, Out] makes the marshaler copy the out object back after the call.
    /// </summary>
    [DllImport(AVAPILibrary, EntryPoint = "avServStartEx",
      CallingConvention = CallingConvention.Cdecl)]
    private static extern int avServStartExNative([In] AVServStartInConfig st_AVServStartInConfig, [In, Out] AVServStartOutConfig st_AVServStartOutConfig);

    /// <summary>
    /// Because both configs are classes, the wrapper forwards the references unchanged, and the
    /// caller's out object receives the native results.
    /// </summary>
    public static int avServStartEx(ref AVServStartInConfig st_AVServStartInConfig, ref AVServStartOutConfig st_AVServStartOutConfig)
    {
      return avServStartExNative(st_AVServStartInConfig, st_AVServStartOutConfig);
    }

    [DllImport(AVAPILibrary, CallingConvention = CallingConvention.Cdecl)]
    public static extern int avServStart2(int sessionid, string str, string str2, int i2, int i3, int i4);

    /// <summary>
    /// Shares its first 40 bytes with FrameInfoStruct, from codec_id at offset 0 to n_play_token at
    /// offset 36, then adds four ushort face fields for 48 bytes in total.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FrameInfo3Struct
    {
      public ushort codec_id;     /* codec id: please refer to the define below */
      public byte is_keyframe;    /* flag: is key frame? 0/1 */
      public byte cam_index;      /* camera index */
      public byte online_num;     /* online client count */
      public byte framerate;      /* framerate of the video (frame/per second), ex: 30 */
      public byte frame_size;     /* IFrame size */
      public byte bitrate;        /* 1 for 50, 2 for 100, 3 for 150, 4 for 200, ... */
      public uint timestamp_ms;   /* current time (millisecond), ex: 3723649216 */
      public uint timestamp;      /* current time (second), ex: 1391748179 */
      public uint frame_len;      /* pFrame length */
      public uint frame_no;       /* count: frame0, frame1 ... */
      /// <summary>
      /// ByValTStr stores the text inline in 12 characters, with the marshaler reserving the last
      /// for the terminating null, so at most 11 survive.
      /// </summary>
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 12)]
      public string ac_mac_addr;   /* 本机地址 */
      public int n_play_token;
      public ushort face_pos_x;   /* face access x position */
      public ushort face_pos_y;   /* face access y position */
      public ushort face_width;   /* face width */
      public ushort face_height;  /* face height */
    }

    /// <summary>
    /// Eight bytes of id and flags, four uints at offsets 8 to 23, the 12-byte address at 24 and
    /// n_play_token at 36, giving 40 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FrameInfoStruct
    {
      public ushort codec_id;     /* codec id: please refer to the define below */
      public byte is_keyframe;    /* flag: is key frame? 0/1 */
      public byte cam_index;      /* camera index */
      public byte online_num;     /* online client count */
      public byte framerate;      /* framerate of the video (frame/per second), ex: 30 */
      public byte frame_size;     /* IFrame size */
      public byte bitrate;        /* 1 for 50, 2 for 100, 3 for 150, 4 for 200, ... */
      public uint timestamp_ms;   /* current time (millisecond), ex: 3723649216 */
      public uint timestamp;      /* current time (second), ex: 1391748179 */
      public uint frame_len;      /* pFrame length */
      public uint frame_no;       /* count: frame0, frame1 ... */
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 12)]
      public string ac_mac_addr;  /* 本机地址 */
      public int n_play_token;
    }
  }
}
