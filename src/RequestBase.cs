/*
 * Common request fields; Report overwrites app_code with the client's own code.
 */
namespace TraceCloudPlatform.External
{
    public class RequestBase
    {
        public AppCodeEnum app_code { get; set; }

        public string db_name { get; set; }
    }
}
