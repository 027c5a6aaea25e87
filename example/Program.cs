// Example host program: reports one install as a program that embeds the library does.
// Usage: Example.exe DB_NAME GrayUpgrade|Bigdata DB_V (GRAY_DB_V GRAY_FLAG | BIGDATA_MV BIGDATA_NV) [debug]
namespace TraceCloudPlatform.External.Example
{
    using System;

    public static class Program
    {
        public static void Main(string[] args)
        {
            var appCode = (AppCodeEnum)Enum.Parse(typeof(AppCodeEnum), args[1]);
            var request = new ReportRequest { db_name = args[0], db_v = args[2] };
            if (appCode == AppCodeEnum.GrayUpgrade)
            {
                request.gray_db_v = args[3];
                request.gray_flag = args[4];
            }
            else
            {
                request.bigdata_mv = args[3];
                request.bigdata_nv = args[4];
            }

            var client = new CloudPlatformClient(appCode, Console.WriteLine);
            if (args.Length > 5 && args[5] == "debug")
            {
                client.SetDebug(true);
            }

            client.Report(request);
        }
    }
}
