namespace TraceCloudPlatform.External
{
    /// <summary>
    /// 设备监控上传
    /// </summary>
    internal interface ICloudPlatformClient
    {
        /// <summary>
        /// 上报应用信息
        /// </summary>
        /// <param name="request"></param>
        void Report(ReportRequest request);
    }
}
