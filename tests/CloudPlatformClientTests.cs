namespace TraceCloudPlatform.External.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;

    using TraceCloudPlatform.External.Stubs;

    using Xunit;

    public sealed class CloudPlatformClientTests
    {
        private const int Port = 5181;

        static CloudPlatformClientTests()
        {
            // This must be set before Program.Start, which registers the sites and builds the
            // symlink folder from this variable.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "registry"));
            // With the listener as proxy, the platform's address needs no real host, because Serve
            // matches requests by path alone.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + Port + "/");
            Program.Start(Port);
        }

        [Theory]
        [InlineData(AppCodeEnum.GrayUpgrade, "\"gray_db_v\":\"6.3.0\",\"gray_flag\":\"1\"", "2.0")]
        [InlineData(AppCodeEnum.Bigdata, "\"bigdata_mv\":\"2.0\",\"bigdata_nv\":\"2.1\"", "6.3.0")]
        public void Report_LicensedSite_LogsThePlatformsAnswerWithTheAppCodesVersions(AppCodeEnum appCode, string reported, string notReported)
        {
            List<string> log = Report(appCode, "EY0001", false);

            string line = Assert.Single(log);
            Assert.StartsWith("安全日志，结束。{\"dog_no\":\"31415926\",\"customer\":\"示例母婴店\",\"pos_number\":\"2\",\"client_number\":\"6\",\"db_v\":\"6.2.1\",\"product\":\"考拉6\",\"agent_id\":\"A017\"", line);
            Assert.Contains(reported, line);
            Assert.DoesNotContain(notReported, line);
        }

        [Fact]
        public void Report_BfSite_IsFoundAndReported()
        {
            List<string> log = Report(AppCodeEnum.GrayUpgrade, "BF0001", false);

            Assert.StartsWith("安全日志，结束。{\"dog_no\":\"16180339\"", log[0]);
            Assert.Contains("\"product\":\"服装5\"", log[0]);
        }

        [Theory]
        [InlineData("ES0002")]
        [InlineData("EW0003")]
        public void Report_DemoOrNoDongle_SendsNothing(string dbName)
        {
            // Received is shared by all tests, so the count is compared before and after rather
            // than expected empty.
            int received = Program.Received.Count;
            List<string> log = Report(AppCodeEnum.GrayUpgrade, dbName, false);

            Assert.Equal(new[] { "安全日志，结束。演示版" }, log);
            Assert.Equal(received, Program.Received.Count);
        }

        [Fact]
        public void Report_WithDebug_LogsBothInterfacesAndTheirAnswers()
        {
            List<string> log = Report(AppCodeEnum.GrayUpgrade, "EY0001", true);

            // Debug adds four lines before the closing line: the grant URL, the grant answer, the
            // platform URL and the platform answer.
            Assert.Equal(5, log.Count);
            Assert.Equal("安全日志：获取产品接口地址 http://127.0.0.1:" + Port + "/ey0001/api/pos/getgrantinfosoftv2?operId=1001&branchNo=0000&tradeV=1", log[0]);
            Assert.StartsWith("安全日志：获取产品锁信息返回结果 {", log[1]);
            Assert.Contains("31415926", log[1]);
            Assert.Equal("安全日志：平台接口地址http://monitor.example/traceplatform/api/app/report", log[2]);
            Assert.Equal("安全日志：平台接口返回结果 " + Program.Received[Program.Received.Count - 1], log[3]);
            Assert.Equal("安全日志，结束。" + Program.Received[Program.Received.Count - 1], log[4]);
        }

        [Fact]
        public void Report_ForUnregisteredDbName_LogsOnlyTheError()
        {
            List<string> log = Report(AppCodeEnum.GrayUpgrade, "EY9999", false);

            Assert.Single(log);
            // The failure reaches the log only as its exception message, appended to the closing
            // line.
            Assert.StartsWith("安全日志，结束。Length cannot be less than zero.", log[0]);
        }

        private static List<string> Report(AppCodeEnum appCode, string dbName, bool debug)
        {
            var log = new List<string>();
            var client = new CloudPlatformClient(appCode, log.Add);
            if (debug)
            {
                client.SetDebug(true);
            }

            // Both the gray and bigdata fields are filled so the theory can check that only the
            // app code's pair is reported.
            client.Report(new ReportRequest { db_name = dbName, db_v = "6.2.1", gray_db_v = "6.3.0", gray_flag = "1", bigdata_mv = "2.0", bigdata_nv = "2.1" });
            return log;
        }
    }
}
