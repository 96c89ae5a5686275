using AlmeLio;
using System;
using System.Runtime.InteropServices;

namespace AlmeLio.P2P.IOTCAPIs
{
  public static class IOTCAPIs
  {
    /// <summary>
    /// Native library name; .NET adds the platform prefix and extension when probing.
    /// </summary>
    private const string IOTCAPILibrary = "IOTCAPIs";

    private const int IOTC_MAX_PACKET_SIZE = 1400;
    private const int MAX_CHANNEL_NUMBER = 32;
    private const int IOTC_SESSION_ALIVE_TIMEOUT = 15;
    
    /// <summary>
    /// Zero means success.
    /// </summary>
    public const int IOTC_ER_NoERROR = 0;

    #region Functions

    #region Connection
    /// <summary>
    /// connect_input is passed by reference; auth_key takes 8 inline bytes in the native struct.
    /// </summary>
    [DllImport(IOTCAPILibrary, CallingConvention = CallingConvention.Cdecl)]
    public static extern int IOTC_Connect_ByUIDEx([MarshalAs(UnmanagedType.LPStr)] string p2p_id, int session_id, ref St_IOTCConnectInput connect_input);

    /// <summary>
    /// sess_info is passed by reference so the library can fill it.
    /// </summary>
    [DllImport(IOTCAPILibrary, CallingConvention = CallingConvention.Cdecl)]
    public static extern int IOTC_Session_Check_Ex(int session_id, ref SInfoStructEx sess_info);
    #endregion

    #region Security
    /// <summary>
    /// Plain strings marshal as ANSI, which means the system code page on Windows and UTF-8
    /// elsewhere.
    /// </summary>
    [DllImport(IOTCAPILibrary, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TUTK_SDK_Set_License_Key(string key);
    #endregion

    [DllImport(IOTCAPILibrary, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TUTK_SDK_Set_Region(int region);

    [DllImport(IOTCAPILibrary, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TUTK_SDK_Set_Region_Code(string region);

    //設定log輸出的檔案路徑, Level和檔案大小
    [DllImport(IOTCAPILibrary, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TUTK_Set_Log_Attr(SetLogAttr log);

    [DllImport(IOTCAPILibrary, CallingConvention = CallingConvention.Cdecl)]
    public static extern int IOTC_Get_SessionID();

    [DllImport(IOTCAPILibrary, CallingConvention = CallingConvention.Cdecl)]
    public static extern int IOTC_Connect_ByUID_Parallel(string cszUID, int SID);

    [DllImport(IOTCAPILibrary, CallingConvention = CallingConvention.Cdecl)]
    public static extern int IOTC_Initialize2(ushort nUDPPort);

    [DllImport(IOTCAPILibrary, CallingConvention = CallingConvention.Cdecl)]
    public static extern int IOTC_Initialize(ushort nUDPPort, string m1, string m2, string m3, string m4);

    [DllImport(IOTCAPILibrary, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr IOTC_Get_Version_String();

    [DllImport(IOTCAPILibrary, CallingConvention = CallingConvention.Cdecl)]
    public static extern int IOTC_Connect_Stop_By_SID(int SID);

    [DllImport(IOTCAPILibrary, CallingConvention = CallingConvention.Cdecl)]
    public static extern int IOTC_Session_Close(int SID);
    #endregion
  }

  #region Definitions
  /// <summary>
  /// A delegate handed to native code must stay referenced for as long as native code may call it.
  /// </summary>
  public delegate void loginInfoCB(uint nLoginInfo);
  public delegate void sessionStatusCB(int nIOTCSessionID, int nErrorCode);

  /// <summary>
  /// Native code receives these explicit numbers, so they must stay fixed.
  /// </summary>
  public enum IOTCSessionMode
  {
    IOTC_NON_SECURE_MODE = 0,     /* non-secure payload only */
    IOTC_SECURE_MODE = 1,     /* secure payload only */
    IOTC_ARBITRARY_MODE = 2     /* allow both secure and non-secure payload */
  }
  #endregion

  #region Structures
  /// <summary>
  /// Sequential by default, with one byte per ByValTStr character. That gives 156 bytes: two
  /// padding bytes before net_state, one before remote_wan_port and one at the end.
  /// </summary>
  public struct SInfoStructEx
  {
    public uint size;         /* the size of this structure */
    public byte mode;         /* 0: P2P Mode, 1: Relay Mode, 2: LAN Mode */
    public sbyte c_or_d;          /* 0: Client, 1: Device */
    /// <summary>
    /// 21 bytes inline including the terminator, so at most 20 characters.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 21)]
    public string uid;        /* UID string with ending character '\0' */
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 47)]
    public string remote_ip;  /* the device IP address */
    public ushort remote_port;    /* the device Port number */
    public uint tx_packet_count;  /* the number of sent packets  */
    public uint rx_packet_count;  /* the number of received packets */
    public uint iotc_version;     /* version of the IOTCAPI */
    public ushort vendor_id;      /* vendor id */
    public ushort product_id;     /* product id */
    public ushort group_id;       /* the group that the device can be in */
    public byte is_secure;       /* 0: none secure payload, 1: the payload is secured*/
    public byte local_nat_type;   /* 0: Cone, 1: Symmetric */
    public byte remote_nat_type;  /* 0: Cone, 1: Symmetric */
    public byte relay_type;       /* 0: P2P, 1: Relay */
    public uint net_state;        /* 0: disconnect, 1: on-line, 2: disconn-shortly, 3: connecting */
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 47)]
    public string remote_wan_ip;  /* WAN IP address */
    public ushort remote_wan_port;    /* WAN port number */
    public byte is_nebula;
  }

  /// <summary>
  /// path is passed as a pointer to a string copy. fileSizeMax is in KB, so 1024 means 1 MB per
  /// file.
  /// </summary>
  public struct SetLogAttr
  {
    public String path;          /* String of log files path */
    public Enums.LogLevel level;          /* Log level */
    public int fileSizeMax;     /* Size of log file，Unit:KB */
    public int fileMaxCount;    /* Maximum count of log file */
  };

  /// <summary>
  /// Sequential by default: uint, uint, 8 inline bytes and uint make 20 bytes.
  /// </summary>
  public struct St_IOTCConnectInput
  {
    public uint cb;
    /* 0: Off; 1: Authentication via User+Pwd; 2: Authentication via AUTH_CODE; 3: Authentication via AUTH_KEY; 4: Authentication Thru Platform; 5: Authentication via JSON(platform auth included) */
    public uint auth_type;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
    public byte[] auth_key;
    public uint timeout;
  }
  #endregion
}
