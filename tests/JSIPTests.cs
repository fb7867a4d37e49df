/*
 * xUnit tests that drive the native jsIP library over loopback. xUnit creates a new instance for
 * each test, so the constructor's jsIP_Init and Dispose's jsIP_Exit wrap every test. Both callback
 * kinds push into one BlockingCollection, which tests drain with Take. Each test uses its own
 * port, from 39101 to 39104.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using Xunit;
using static JSMC1601Search.APIImport;

namespace JSMC1601Search;

// One class, so the tests never run in parallel against the one native library
public class JSIPTests : IDisposable
{
  const string Local = "127.0.0.1";
  /// <summary>
  /// port is 0 for packets that arrive through onRecv, which gets no sender details.
  /// </summary>
  record Packet(ushort id, JSIP_HEAD_Param head, ushort tag, byte[] data, ushort port);
  readonly BlockingCollection<Packet> got = new();
  // fields keep the delegates alive while native code holds them
  readonly jsIP_RecvThread_udpcallback onUdp;
  readonly jsIP_RecvThread_callback onRecv;
  /// <summary>
  /// Sent with every Send; Cmd 7 lets tests check on receipt that the header came through.
  /// </summary>
  JSIP_HEAD_Param head = new() { Cmd = 7 };

  public JSIPTests()
  {
    onUdp = (ushort id, ref JSIP_HEAD_Param h, ushort tag, uint len, IntPtr data, string ip, ushort port) =>
    { var b = new byte[len]; Marshal.Copy(data, b, 0, b.Length); got.Add(new(id, h, tag, b, port)); };
    // Forwards with a null ip and port 0, so both callback paths feed the same queue.
    onRecv = (ushort id, ref JSIP_HEAD_Param h, ushort tag, uint len, IntPtr data) => onUdp(id, ref h, tag, len, data, null, 0);
    Ok(jsIP_Init(false, PRODU_TYPE_CLIENT, 101, null, null, null, null, null));
  }

  public void Dispose() => jsIP_Exit();

  /// <summary>
  /// Waits at most 3000 ms, so a packet that never arrives fails the assertion instead of hanging
  /// the test.
  /// </summary>
  static T Take<T>(BlockingCollection<T> from) { Assert.True(from.TryTake(out var x, 3000)); return x; }

  static void Ok(byte result) => Assert.Equal(JSIP_RESULT_SUCCESS, result);
  static void Err(byte result) => Assert.Equal(JSIP_RESULT_ERR, result);

  byte Send(ushort id, ushort tag, params byte[] data) => jsIP_SendBySocketId(id, ref head, tag, (uint)data.Length, data);

  [Fact]
  public void InitChecksJsstAndKey()
  {
    Assert.NotEmpty(getJSIPVersion());
    jsIPJsst_callback jsst = () => PRODU_TYPE_SERVER;
    jsIP_KeyContactCallback key = () => "user.key";
    // The jsst callback reports the server type while Init asks for client, giving USER_NOMATCH;
    // with matching types and a key callback, Init returns GETKEYFROM_CALLBACK.
    Assert.Equal(JSIP_RESULT_USER_NOMATCH, jsIP_Init(false, PRODU_TYPE_CLIENT, 101, null, null, jsst, null, null));
    Assert.Equal(JSIP_RESULT_GETKEYFROM_CALLBACK, jsIP_Init(false, PRODU_TYPE_SERVER, 101, null, key, jsst, null, null));
  }

  [Fact]
  public void UdpCarriesComIpParameter()
  {
    ushort server = 0, client = 0;
    Ok(jsIP_StartUDPServer(ref server, onRecv, Local, null, 39101));
    Ok(jsIP_StartUDPClient(ref client, Local, 39101, onRecv));
    var sent = new comIpParameter { type = 2, mac = "00-1A-2B-3C-4D-5E", deviceIp = "127.0.0.2", deviceNo = "D7" };
    Ok(Send(client, 5, JsonSerializer.SerializeToUtf8Bytes(sent)));
    var p = Take(got);
    Assert.Equal((server, (ushort)5, (ushort)7), (p.id, p.tag, p.head.Cmd));
    Assert.Equivalent(sent, JsonSerializer.Deserialize<comIpParameter>(p.data));
    var h = p.head;
    Ok(IsValidateCMD(ref h));
    h = default;
    Err(IsValidateCMD(ref h));

    // From here on, server packets also carry the sender's port. The empty tag-6 packet yields the
    // client's port, and the reply sent to it comes back on the client socket.
    Ok(jsIP_RegisterUdpCallback_BySockID(onUdp, server));
    Send(client, 6);
    Ok(jsIP_UdpSendTo(server, ref head, 8, 0, [], Local, Take(got).port));
    Assert.Equal(client, Take(got).id);
  }

  [Fact]
  public void TcpConnectsSendsAndDisconnects()
  {
    var states = new BlockingCollection<(ushort, byte)>();
    jsIP_ConnectionNotify notify = (id, ip, port, state) => states.Add((id, state));
    jsIP_RegisterConnectionNotify(notify);
    ushort server = 0, client = 0, via = 0;
    Ok(jsIP_StartTCPServer(ref server, onRecv, Local, 39102));
    Ok(jsIP_StartTCPClient(ref client, onRecv, Local, 39102));
    Send(client, 9, 1, 2, 3);
    var p = Take(got);
    Assert.Equal([1, 2, 3], p.data);
    // Sending by IP and port reuses the client connection and reports its id in via; the server
    // receives on its accepted socket p.id.
    Ok(jsIP_TcpSendBy_IPPORT(Local, 39102, ref head, 10, 0, [], ref via));
    Assert.Equal((client, p.id), (via, Take(got).id));
    Ok(jsIP_SetSendBuff_BySockID(65536, client));
    // 99 is not an open socket id.
    Err(jsIP_SetSendBuff_BySockID(65536, 99));
    Ok(jsIP_Disconnect(client));
    // Server listening, both ends connected, then both disconnected. These are compared as sets
    // because the notification order is not fixed.
    var expected = new[] { (server, (byte)0), (client, (byte)1), (p.id, (byte)1), (client, (byte)2), (p.id, (byte)2) };
    Assert.Equal(expected.ToHashSet(), expected.Select(_ => Take(states)).ToHashSet());
    jsIP_RegisterConnectionNotify(null);
  }

  [Fact]
  public void AuthorizationIsRefusedInBothModes()
  {
    var results = new BlockingCollection<(ushort, byte)>();
    jsIP_AuthorizeNotify notify = (id, result) => results.Add((id, result));
    jsIP_RegisterAuthorizeNotify(notify);
    ushort id = 0;
    jsIP_StartUDPServer(ref id, onRecv, Local, null, 39103);
    // In the default mode the request is refused outright. In mode 1 it is accepted for a live id,
    // and the refusal arrives later through the notify callback.
    Err(jsIP_StartAuthorize(id));
    jsIP_SetAuthRunningMode(1);
    Err(jsIP_StartAuthorize(99));
    Ok(jsIP_StartAuthorize(id));
    Assert.Equal((id, JSIP_RESULT_ERR), Take(results));
    jsIP_SetAuthRunningMode(0);
    jsIP_RegisterAuthorizeNotify(null);
  }

  [Fact]
  public void LogFollowsItsSwitches()
  {
    string dir = Directory.CreateTempSubdirectory().FullName, log = Path.Combine(dir, "jsIPLog.txt");
    // Initializes again with a log directory; no log file exists until logging is switched on.
    jsIP_Init(false, PRODU_TYPE_CLIENT, 101, dir, null, null, null, null);
    ushort server = 0, client = 0;
    jsIP_StartUDPServer(ref server, onRecv, Local, null, 39104);
    Assert.False(File.Exists(log));
    jsIP_SetLogFlag(true);
    jsIP_StartUDPClient(ref client, Local, 39104, onRecv);
    Send(client, 1);
    Take(got);
    Assert.Single(File.ReadAllLines(log));
    jsIP_SetCompleteLog(true);
    Send(client, 1);
    Take(got);
    jsIP_SetCompleteLog(false);
    // One line from the first logged send, plus two more once complete logging is on.
    Assert.Equal(3, File.ReadAllLines(log).Length);
  }

  [Fact]
  public void TimeSyncAsksTheServer()
  {
    // Acts as an SNTP server on loopback port 123. It answers only a 48-byte request whose mode
    // bits are 3 (client), replying with 48 zero bytes.
    using (var sntp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 123)))
    {
      Task.Run(() =>
      {
        var from = new IPEndPoint(0, 0);
        var q = sntp.Receive(ref from);
        if (q.Length == 48 && (q[0] & 7) == 3) sntp.Send(new byte[48], 48, from);
      });
      Assert.True(jsIP_SyncTimeByServer(Local, 8));
    }
    // The socket is closed once the using block ends, so nothing answers and the sync fails.
    Assert.False(jsIP_SyncTimeByServer(Local, 8));
  }
}
