/*
 * Selects which request fields CloudPlatformClient.Report copies into the uploaded report.
 */
namespace TraceCloudPlatform.External
{
    public enum AppCodeEnum
    {
        Bigdata = 0,
        GrayUpgrade = 1
    }
}
