/*
 * Reads a JSON comIpParameter from the file named by the second argument and sends it through jsIP
 * from a UDP client to a UDP server, both on loopback at the given port. Packets arriving at
 * either socket go to OnReceive, which prints the parsed JSON or a rejection. jsIP_Init must run
 * before the sockets start. The process then waits for Enter, so callbacks can still fire, and
 * only then calls jsIP_Exit.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace JSMC1601Search
{
  using static APIImport;

  class Program
  {
    //held by native code, see APIImport
    static readonly jsIP_RecvThread_callback onReceive = OnReceive;

    static void OnReceive(UInt16 SocketId, ref JSIP_HEAD_Param headpara, UInt16 jsTag, UInt32 dataLength, IntPtr data)
    {
      byte[] bytes = new byte[dataLength];
      Marshal.Copy(data, bytes, 0, bytes.Length);
      // The native buffer is copied into a managed array first. The header is checked before the
      // payload is parsed.
      Console.WriteLine(IsValidateCMD(ref headpara) != JSIP_RESULT_SUCCESS ? "invalid command" : JsonSerializer.Serialize(JsonSerializer.Deserialize<comIpParameter>(bytes)));
    }

    static void Main(string[] args)
    {
      if (args.Length < 2) { Console.WriteLine("usage: JSMC1601Search PORT FILE"); return; }
      ushort port = ushort.Parse(args[0]), server = 0, client = 0;
      // Deserializing and then serializing again means only JSON that fits comIpParameter is sent;
      // invalid JSON throws here, before jsIP is initialized.
      byte[] data = JsonSerializer.SerializeToUtf8Bytes(JsonSerializer.Deserialize<comIpParameter>(File.ReadAllBytes(args[1])));
      Console.WriteLine("jsIP " + getJSIPVersion());
      jsIP_Init(false, PRODU_TYPE_CLIENT, 101, null, null, null, null, null);
      jsIP_StartUDPServer(ref server, onReceive, "127.0.0.1", null, port);
      jsIP_StartUDPClient(ref client, "127.0.0.1", port, onReceive);
      var head = new JSIP_HEAD_Param { Cmd = 1 };
      jsIP_SendBySocketId(client, ref head, 1, (uint)data.Length, data);
      Console.ReadLine();
      jsIP_Exit();
    }
  }
}
