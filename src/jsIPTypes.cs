/*
 * Interop declarations shared with the native jsIP library: a packed packet header and cdecl
 * delegate types for receive, connection, authorization and query callbacks. Pack = 1 removes
 * padding, so the header is 5 bytes: Head (2), Version (1), Cmd (2), in that order. Delegates
 * handed to native code must stay referenced from managed code, as Program's static field and the
 * test fields do.
 */
using System;
using System.Runtime.InteropServices;

namespace JSMC1601Search
{
  //packet header
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public struct JSIP_HEAD_Param { public UInt16 Head; public Byte Version; public UInt16 Cmd; }

  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  public delegate void jsIP_RecvThread_callback(UInt16 SocketId, ref JSIP_HEAD_Param headpara, UInt16 jsTag, UInt32 dataLength, IntPtr data);

  /// <summary>
  /// Same as the receive callback, plus the sender's Ip and Port; the tests reply to that port.
  /// </summary>
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  public delegate void jsIP_RecvThread_udpcallback(UInt16 SocketId, ref JSIP_HEAD_Param headpara, UInt16 jsTag, UInt32 dataLength, IntPtr data, string Ip, UInt16 Port);

  //State: 0 listening, 1 connected, 2 disconnected
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  public delegate void jsIP_ConnectionNotify(UInt16 SocketId, string Ip, UInt16 Port, Byte State);

  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  public delegate void jsIP_AuthorizeNotify(UInt16 SocketId, Byte Result);

  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  public delegate string jsIP_KeyContactCallback();

  //the product type of the jsst file
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  public delegate Byte jsIPJsst_callback();

  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  public delegate string jsIPMachineInfo_callback();

  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  public delegate string jsIP_GetSignatureDataCallback();
}
