namespace TraceCloudPlatform.External
{
    /// <summary>
    /// 活动平台软件授权详细信息
    /// </summary>
    internal sealed class SoftDetail
    {
        /// <summary>
        /// 加密狗编号
        /// </summary>
        public string LockNo { get; set; }
    
        /// <summary>
        /// 软件序列号
        /// </summary>
        public string SerialNo { get; set; }

        /// <summary>
        /// 软件状态标识
        /// </summary>
        public int State { get; set; }

        /// <summary>
        /// 前台数量
        /// </summary>
        public int ClientNumber { get; set; }
    
        /// <summary>
        /// 后台数量
        /// </summary>
        public int BranchNumber { get; set; }

        /// <summary>
        /// 客户
        /// </summary>
        public string Customer { get; set; }
    
        /// <summary>
        /// 注册日期
        /// </summary>
        public string RegisterDate { get; set; }

        /// <summary>
        /// 代理商
        /// </summary>
        public string Agent { get; set; }

        /// <summary>
        /// 区域
        /// </summary>
        public string Area { get; set; }

        /// <summary>
        /// 是否演示版
        /// </summary>
        public bool IsDemo { get; set; }    
    }
}
