using System.Net.NetworkInformation;

namespace JSMC1601Search
{
  /// <summary>
  /// Plain settings record with lowercase property names; a JSON serializer maps them by name, so
  /// renaming a property changes the field it reads or writes.
  /// </summary>
  public class comIpParameter
  {
    /// <summary>
    /// Integer type code; this project does not define its values.
    /// </summary>
    public int type { get; set; }
    public string mac { get; set; }
    public string deviceIp { get; set; }
    public string netMask { get; set; }
    public string gatewayIp { get; set; }
    /// <summary>
    /// Typed as object, so its shape depends on whatever is assigned or deserialized into it.
    /// </summary>
    public object ipPoolInfo { get; set; }
    public string deviceNo { get; set; }
    public string dnsIp { get; set; }
  }
}
