namespace TraceCloudPlatform.External
{
    /// <summary>
    /// 上报应用信息实体
    /// </summary>
    internal sealed class ReportInfo
    {
        /// <summary>
        /// 加密狗
        /// </summary>
        public string dog_no { get; set; }
    
        /// <summary>
        /// 客户
        /// </summary>
        public string customer { get; set; }

        /// <summary>
        /// 前台客户端数量
        /// </summary>
        public string pos_number { get; set; }

        /// <summary>
        /// 后台数量
        /// </summary>
        public string client_number { get; set; }

        /// <summary>
        /// 数据库版本
        /// </summary>
        public string db_v { get; set; }

        /// <summary>
        /// 产品
        /// </summary>
        public string product { get; set; }

        /// <summary>
        /// 代理商
        /// </summary>
        public string agent_id { get; set; }

        /// <summary>
        /// 大数据版本
        /// </summary>
        public string bigdata_mv { get; set; }

        /// <summary>
        /// 大数据版本
        /// </summary>
        /// <value>The bigdata nv.</value>
        public string bigdata_nv { get; set; }

        /// <summary>
        /// 灰度版本号
        /// </summary>
        public string gray_db_v { get; set; }

        /// <summary>
        /// 灰度标识 是否使用[灰度升级包]升级 1：是
        /// </summary>
        public string gray_flag { get; set; }

        /// <summary>
        /// 操作日期yyyy-MM-dd HH:mm:ss
        /// </summary>
        public string oper_date { get; set; }
    }
}
