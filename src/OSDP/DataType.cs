/*
 * Distinguishes an info file from an OSS data file.
 */
namespace Ixdalin.OSSSO.OSDPForOSS.OSDP;

public enum DataType
{
    InfoFile,
    OssDataFile
}
