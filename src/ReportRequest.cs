/*
 * Carries the database version plus gray-upgrade and big-data fields; Report copies only the pair
 * matching the client's code.
 */
namespace TraceCloudPlatform.External
{
    public sealed class ReportRequest : RequestBase
    {
        public string db_v { get; set; }

        public string gray_db_v { get; set; }

        public string gray_flag { get; set; }

        public string bigdata_mv { get; set; }

        public string bigdata_nv { get; set; }
    }
}
