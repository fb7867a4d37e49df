/*
 * Declares P/Invoke entry points into a native library loaded from a relative path, all using the
 * C calling convention and returning status bytes or nothing. The existing doc comments describe
 * the call order: jsIP_Init first, with managed delegates for key, script-file, machine-info and
 * signature lookups. The Start functions then write a socket id into their ref argument. That id
 * is what the send, buffer, callback-registration, authorization and disconnect calls take, and
 * jsIP_Exit tears everything down. Any delegate handed to native code must stay referenced on the
 * managed side for as long as the library may call it, or the garbage collector can reclaim it.
 */
using System;
using System.Runtime.InteropServices;

namespace JSMC1601Search
{
    /// <summary>
    /// Holds only constants and static extern declarations, so it carries no instance state. Each
    /// call goes straight to the native library, and the marshaller converts arguments per call.
    /// String parameters use the default ANSI marshalling because no CharSet is given.
    /// </summary>
    public class APIImport
    {
        /// <summary>
        /// Relative path: looked up beside the assembly first, then in the process working directory.
        /// </summary>
        const string PATH = "JSIPSDK/JSIP.dll";

        //产品类型
        public const Byte PRODU_TYPE_SERVER = 0, PRODU_TYPE_CLIENT = 1;
        //返回结果
        public const Byte JSIP_RESULT_SUCCESS = 0, JSIP_RESULT_ERR = 1, JSIP_RESULT_USER_NOMATCH = 2, JSIP_RESULT_GETKEYFROM_CALLBACK = 3;

        /// <summary>
        /// 获取jsIP版本
        /// </summary>
        /// <returns>jsIP.dll版本号
        /// </returns>
        [DllImport(PATH, CallingConvention = CallingConvention.Cdecl)]
        public static extern string getJSIPVersion();

        /// <summary>
        ///初始化jsIP.dll库，并选择产品类型
        /// </summary>
        /// <param name="DebugFlag">日志开关</param>
        /// <param name="ProductType">产品类型：PRODU_TYPE_SERVER-服务器，PRODU_TYPE_CLIENT-客户端</param>
        /// <param name="version">当前产品版本号，v1.0.1为101</param>
        /// <param name="logPath">日志存储路径,不指定则为jsIP.dll所在文件目录。</param>
        /// <param name="keyContactCallback">设置密钥应用文件KeyName的回调函数，传空采用jsip.dll默认key
        /// 用户可设置各自独立一套key,dll内部维护
        /// </param>
        /// <param name="GetJsst">设置jsip.dll读取js文件的回调函数</param>
        /// <param name="GetCpuid">获取机器信息回调，获取机器信息进行加密认证,SDK参考函数SystemInfo</param>
        /// <param name="GetSignature">验证Signature，返回Signature,不使用可以传NULL</param>
        /// <returns>
        ///  JSIP_RESULT_USER_NOMATCH：产品类型和jsst文件模式不匹配(server client)
        ///  JSIP_RESULT_ERR：传输层jsIP_Init异常
        ///  JSIP_RESULT_GETKEYFROM_CALLBACK：获取由调用者指定的密钥
        ///  JSIP_RESULT_SUCCESS：jsIP_Init成功 
        /// </returns>
        [DllImport(PATH, CallingConvention = CallingConvention.Cdecl)]
        public static extern Byte jsIP_Init(bool DebugFlag, Byte ProductType, Byte version, string logPath,jsIP_KeyContactCallback keyContactCallback, jsIPJsst_callback GetJsst, jsIPMachineInfo_callback GetCpuid, jsIP_GetSignatureDataCallback GetSignature);



        //启动UDP客户端
        [DllImport(PATH, CallingConvention = CallingConvention.Cdecl)]
        public static extern Byte jsIP_StartUDPClient(ref UInt16 SocketId, string Ip, ushort Port, jsIP_RecvThread_callback UDPClientCallback);

        /// <summary>
        /// Same as jsIP_StartUDPClient with an added device name. Argument order differs between
        /// these overloads: here the callback comes last, while the TCP and server variants put it
        /// right after the socket id, so positional calls must follow each declaration exactly.
        /// </summary>
        [DllImport(PATH, CallingConvention = CallingConvention.Cdecl)]
        public static extern Byte jsIP_StartUDPClient_BindDevice(ref UInt16 SocketId, string Ip, ushort Port, string deviceName, jsIP_RecvThread_callback UDPClientCallback);


        //启动UDP服务器
        [DllImport(PATH, CallingConvention = CallingConvention.Cdecl)]
        public static extern Byte jsIP_StartUDPServer(ref UInt16 SocketId, jsIP_RecvThread_callback UDPServerCallback, string Ip, string DeviceName, ushort Port);

        ///启动TCP客户端
        [DllImport(PATH, CallingConvention = CallingConvention.Cdecl)]
        public static extern Byte jsIP_StartTCPClient(ref UInt16 SocketId, jsIP_RecvThread_callback TCPClientCallback, string Ip, ushort Port);


        //可指定源网卡对应的IP地址
        [DllImport(PATH, CallingConvention = CallingConvention.Cdecl)]
        public static extern Byte jsIP_StartTCPClient_BindIP(ref UInt16 SocketId, jsIP_RecvThread_callback TCPClientCallback, string Ip, ushort Port, string SrcIp);



        //启动TCP服务器  
        [DllImport(PATH, CallingConvention = CallingConvention.Cdecl)]
        public static extern Byte jsIP_StartTCPServer(ref UInt16 SocketId, jsIP_RecvThread_callback TCPServerCallback, string Ip, ushort Port);


        //关闭jsIP传输层，释放资源，停止所有监听、连接、发送和接收.在关闭传输层之前，建议可以设置超时，等待当前发送缓冲池中的数据发送完成退出，以免正处于发送的数据被截断。
        [DllImport(PATH, CallingConvention = CallingConvention.Cdecl)]
        public static extern Byte jsIP_Exit();//先释放Socket,再释放jsIP

        //断开指定ID连接
        [DllImport(PATH, CallingConvention = CallingConvention.Cdecl)]
        public static extern Byte jsIP_Disconnect(Int32 socketId);



        //---------------------客户端调用 TCP,UDP发送-------------//
        //通过socket id发送数据，客户端调用
        [DllImport(PATH, CallingConvention = CallingConvention.Cdecl)]
        public static extern Byte jsIP_SendBySocketId(ushort SocketId, ref JSIP_HEAD_Param headpara, ushort jsTag, uint dataLength, byte[] data);

        //向某个IP，端口进行TCP发送，没有可用连接时，自动建立连接，客户端调用
        [DllImport(PATH, CallingConvention = CallingConvention.Cdecl)]
        public static extern Byte jsIP_TcpSendBy_IPPORT(string ip, ushort port, ref JSIP_HEAD_Param headpara, ushort jsTag, uint dataLength, byte[] data, ref ushort socketId);


        /// <summary>
        /// Sends over an already started socket to an explicit address, unlike jsIP_SendBySocketId.
        /// The byte array is pinned and passed as a pointer to its first element, and dataLength is
        /// passed separately, so keep the two consistent. The header struct is passed by reference,
        /// meaning the native side receives its address.
        /// </summary>
        [DllImport(PATH, CallingConvention = CallingConvention.Cdecl)]
        public static extern Byte jsIP_UdpSendTo(ushort SocketId, ref JSIP_HEAD_Param headpara, ushort jsTag, uint dataLength, byte[] data, string ip, ushort port);

      /// <summary>
      /// Attaches a receive callback to one socket id rather than globally. The delegate instance
      /// is stored only by native code, so hold a managed reference to it until the socket is
      /// closed or jsIP_Exit runs.
      /// </summary>
      [DllImport(PATH, CallingConvention = CallingConvention.Cdecl)]
      public static extern Byte jsIP_RegisterUdpCallback_BySockID(jsIP_RecvThread_udpcallback cb_udp,ushort socketID);

      /// <summary>
      /// The Boolean return uses the default marshalling, a 4-byte Win32 BOOL, so any nonzero value
      /// reads as true. tzone is passed through unchanged as a 32-bit int.
      /// </summary>
      [DllImport(PATH, CallingConvention = CallingConvention.Cdecl)]
      public static extern Boolean jsIP_SyncTimeByServer(string Ip,int tzone);

      /// <summary>
      /// Takes the header by reference, so the native code works on the caller's struct in place
      /// and could update it. The result is a raw status byte.
      /// </summary>
      [DllImport(PATH, CallingConvention = CallingConvention.Cdecl)]
      public static extern Byte IsValidateCMD(ref JSIP_HEAD_Param headPara);



      #region 辅助功能函数
      /// <summary>
      /// The bool argument is marshalled as a 4-byte BOOL by default, so true arrives as 1 and
      /// false as 0.
      /// </summary>
      [DllImport(PATH, CallingConvention = CallingConvention.Cdecl)]
      public static extern void jsIP_SetCompleteLog(bool bCompleteLog);//调用完整的日志输出过程

      //注册监听和连接通知回调函数
      [DllImport(PATH, CallingConvention = CallingConvention.Cdecl)]
      public static extern void jsIP_RegisterConnectionNotify(jsIP_ConnectionNotify cb);
      /// <summary>
      /// 设置日志文件输出开关
      /// </summary>
      /// <param name="bLogFlag">true为打开txtlog,false为关闭txtlog</param>
      [DllImport(PATH, CallingConvention = CallingConvention.Cdecl)]
      public static extern void jsIP_SetLogFlag(bool bLogFlag);//关闭调用jsIP传输层的写txt日志，给运行日志的对外调用接口
      #endregion




      //操作系统socket发送缓存区设置API
      [DllImport(PATH, CallingConvention = CallingConvention.Cdecl)]
      public static extern Byte jsIP_SetSendBuff_ByIPPORT(ulong sbsize, string ip, ushort port);
      /// <summary>
      /// Per-socket counterpart of jsIP_SetSendBuff_ByIPPORT, targeting a socket id returned by a
      /// Start call. The size is a C# ulong, which always crosses as a 64-bit unsigned value
      /// regardless of platform.
      /// </summary>
      [DllImport(PATH, CallingConvention = CallingConvention.Cdecl)]
      public static extern Byte jsIP_SetSendBuff_BySockID(ulong sbsize, ushort socketID);

      /// <summary>
      /// 设置鉴权的运行模式，此调用需要在jsIP_Init()之后及jsIP_StartAuthorize()之前调用
      /// byte mode取值为：
      /// (0) 阻塞模式，jsIP_StartAuthorize()直接返回鉴权处理结果；
      /// (1) 非阻塞模式,jsIP_StartAuthorize()函数启动鉴权后立即返回，鉴权处理结果要通过相应的回调函数jsIP_AuthorizeNotify返回
      /// 默认运行模式为阻塞模式
      /// </summary>
      /// <param name="mode">运行模式标识</param>
      [DllImport(PATH, CallingConvention = CallingConvention.Cdecl)]
      public static extern void jsIP_SetAuthRunningMode(Byte mode);
      //注册和通知鉴权状态回调的函数
      [DllImport(PATH, CallingConvention = CallingConvention.Cdecl)]
      public static extern void jsIP_RegisterAuthorizeNotify(jsIP_AuthorizeNotify cb);

      /// <summary>
      /// 开始对指定的Socket连接进行鉴权
      /// </summary>
      /// <param name="socketID">连接的SoketID</param>
      [DllImport(PATH, CallingConvention = CallingConvention.Cdecl)]
      public static extern Byte jsIP_StartAuthorize(UInt16 socketID);
   }

}
