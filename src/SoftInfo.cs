namespace TraceCloudPlatform.External
{
    /// <summary>
    /// 活动平台软件授权信息
    /// </summary>
    internal sealed class SoftInfo
    {
        /// <summary>
        /// 状态码 <para>-2：软件不存在</para>
        /// <para> -1：加密狗未插入</para>
        /// <para> 0：软件授权合法</para>
        /// <para> 1：软件授权数量不符正常</para>
        /// </summary>
        public int Code { get; set; }

        /// <summary>
        /// 授权详细信息
        /// </summary>
        public SoftDetail Data { get; set; }

        /// <summary>
        /// 描述
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// 版本
        /// </summary>
        public string Version { get; set; }
    }
}
