using Ixdalin.OSSSO.OSDPForOSS.Enumerations;

namespace Ixdalin.OSSSO.OSDPForOSS.OSDP
{
  /// <summary>
  /// Specifies OSS information mart
  /// </summary>
  public class OssCardSpecification
  {
    /// <summary>
    /// The type of card
    /// </summary>
    public CardType CardType { get; set; }

    /// <summary>
    /// Number of OSS bytes
    /// </summary>
    public short NumberOfOssBytes { get; set; }

    /// <summary>
    /// The validation info
    /// </summary>
    public byte[]? OssInfo { get; set; }

    /// <summary>
    /// The validation of data
    /// </summary>
    public byte[]? OssData { get; set; }
  }
}
