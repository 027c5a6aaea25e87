namespace TraceCloudPlatform.External.Tests
{
    using System.Collections.Generic;

    using Xunit;

    public sealed class CloudPlatformClientTests
    {
        [Fact]
        public void Report_ForUnregisteredDbName_LogsOnlyTheError()
        {
            var log = new List<string>();
            new CloudPlatformClient(AppCodeEnum.GrayUpgrade, log.Add).Report(new ReportRequest { db_name = "EY9999", db_v = "1" });

            Assert.Single(log);
            Assert.StartsWith("安全日志，结束。Length cannot be less than zero.", log[0]);
        }
    }
}
