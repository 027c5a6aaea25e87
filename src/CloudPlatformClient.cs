/*
 * Gathers license details for one installed database and uploads them, encrypted, to a monitoring
 * service. Report first calls getSiteUrl, which searches the machine registry for the product
 * entry whose DBName matches the request and reads that entry's web address. Report then posts to
 * that site's license endpoint, parses the reply into SoftInfo, and maps it, plus the request's
 * version fields, into ReportInfo. Unless the license is a demo or has no lock number, the
 * ReportInfo JSON is DES-encrypted and posted to the monitoring endpoint. Exceptions from any of
 * these steps are caught inside Report, which returns nothing, so callers see the outcome only
 * through the logger.
 */
namespace TraceCloudPlatform.External
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Security.Cryptography;
    using System.Text;
    using System.Web.Script.Serialization;

    using Microsoft.Win32;

    /// <summary>
    /// 设备监控上传客户端
    /// </summary>
    public sealed class CloudPlatformClient : ICloudPlatformClient
    {
        /// <summary>
        /// Fixed at construction; Report copies it onto every request, so the caller's app_code is
        /// ignored.
        /// </summary>
        private AppCodeEnum _appCode;

        /// <summary>
        /// Optional; when it is null nothing is logged, including the final outcome.
        /// </summary>
        private Action<string> _logger;

        /// <summary>
        /// Enables logging of intermediate URLs and responses; the final outcome is logged whenever
        /// a logger exists, whatever this flag says.
        /// </summary>
        private bool _debug;

        public CloudPlatformClient(AppCodeEnum appCode, Action<string> logger = null)
        {
            this._appCode = appCode;
            this._logger = logger;
        }

        public void SetDebug(bool isDebug)
        { 
            this._debug = isDebug;
        }

        /// <summary>
        /// 上报程序使用信息
        /// </summary>
        /// <param name="dto"></param>
        public void Report(ReportRequest dto)
        {
            string result = string.Empty;

            try
            {
                string dbName = dto.db_name;
                // Overwrites the caller's value, and this value decides the switch below.
                dto.app_code = this._appCode;

                // 获取站点服务器地址
                string siteUrl = this.getSiteUrl(dto.db_name);
                // Keeps everything before the first case-insensitive occurrence of the database
                // name, in upper case. For example, site URL "x/EY01/" with db_name "ey01" gives
                // "X/". An empty URL, or one without the name, makes IndexOf return -1, so
                // Substring throws and the catch records the message.
                string hostName = siteUrl.ToUpper().Substring(0, siteUrl.ToUpper().IndexOf(dto.db_name.ToUpper().Trim()));
                // dbName is appended in its original case, but the next step lowercases the whole
                // address anyway.
                string url = hostName + dbName + "/api/pos/GetGrantInfoSoftV2";

                if (!string.IsNullOrEmpty(url))
                {
                    url = url.ToLower();
                }

                string data = string.Format("operId={0}&branchNo={1}&tradeV={2}", "1001", "0000", "1");
                // Appended after lowercasing, so the parameter names keep their case; the same
                // string is also sent as the POST body.
                url = url + "?" + data;

                if (this._debug && this._logger != null)
                {
                    this._logger.Invoke(string.Format("安全日志：获取产品接口地址 {0}", url));
                }

                // Throws on network failure, timeout or a non-success HTTP status; the catch turns
                // that into the result.
                string res = Post(url, data);
                if (this._debug && this._logger != null)
                {
                    this._logger.Invoke(string.Format("安全日志：获取产品锁信息返回结果 {0}", res));
                }

                // 移除无用字符
                res = res.Replace("\\", "").Replace("\"{", "{").Replace("}\"", "}");

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                // The cleanup above strips backslashes and the quotes around nested braces so
                // embedded JSON parses as an object. If the reply has no Data member, si.Data is
                // null and the next block throws into the catch.
                var si = serializer.Deserialize<SoftInfo>(res);

                ReportInfo info = new ReportInfo();
                info.dog_no = si.Data.LockNo;
                info.customer = si.Data.Customer;
                info.pos_number = si.Data.BranchNumber.ToString();
                info.client_number = si.Data.ClientNumber.ToString();
                info.agent_id = si.Data.Agent;

                // The product label is chosen by the database name's first two letters, compared
                // case-sensitively; a name matching none of them leaves product null.
                if (dbName.StartsWith("EY"))
                {
                    info.product = "考拉6";
                }
                else if (dbName.StartsWith("EW"))
                {
                    info.product = "eShop5";
                }
                else if (dbName.StartsWith("WT"))
                {
                    info.product = "小象5";
                }
                else if (dbName.StartsWith("ES"))
                {
                    info.product = "小牛6";
                }
                else if (dbName.StartsWith("BF"))
                {
                    info.product = "服装5";
                }
                else if (dbName.StartsWith("EB"))
                {
                    info.product = "美丽管家5";
                }

                info.db_v = dto.db_v;
                // Because app_code was forced to the client's own code, only the pair for that
                // code is copied, and the other pair stays null.
                switch (dto.app_code)
                {
                    case AppCodeEnum.GrayUpgrade:
                        info.gray_flag = dto.gray_flag;
                        info.gray_db_v = dto.gray_db_v;
                        break;
                    case AppCodeEnum.Bigdata:
                        info.bigdata_mv = dto.bigdata_mv;
                        info.bigdata_nv = dto.bigdata_nv;
                        break;
                }

                // Uploads only for a non-demo license whose lock number is present and not all
                // zeros; otherwise the result records the demo marker and nothing is sent.
                if (!si.Data.IsDemo && !string.IsNullOrEmpty(si.Data.LockNo) && !si.Data.LockNo.Equals("00000000"))
                {
                    url = "http://monitor.example/traceplatform/api/app/report";

                    // Property names become the JSON keys, so renaming ReportInfo properties
                    // changes the uploaded format.
                    var jsonData = serializer.Serialize(info);

                    // 对内容加密
                    var encryptData = DESEncrypt(jsonData, "YOUR_DES_KEY");
                    if (this._debug && this._logger != null)
                    {
                        this._logger.Invoke(string.Format("安全日志：平台接口地址{0}", url));
                    }

                    // The body is the Base64 cipher text, sent with the default form content type;
                    // if encryption failed, an empty body is posted.
                    result = Post(url, encryptData);
                    if (this._debug && this._logger != null)
                    {
                        this._logger.Invoke(string.Format("安全日志：平台接口返回结果 {0}", result));
                    }
                }
                else
                {
                    result = "演示版";
                }
            }
            catch (Exception ex)
            {
                // Any exception from the steps above becomes the result text instead of
                // propagating.
                result = ex.Message;
            }
            finally
            {
                // Runs after success, demo and failure alike, and logs the final result regardless
                // of the debug flag.
                if (this._logger != null)
                {
                    this._logger.Invoke(string.Format("安全日志，结束。{0}", result));
                }
            }
        }

        /// <summary>
        /// DES加密
        /// </summary>
        /// <param name="originalValue"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        private static string DESEncrypt(string originalValue, string key)
        {
            // Pads the key to at least eight characters before cutting it to eight. For example,
            // "abc" becomes "abc12345678" and then "abc12345".
            key += "12345678";
            // Built from the already padded key, so after the cut below it holds the same eight
            // characters as the key.
            string iv = key + "12345678";
            // 对密码进行补位[64个字符]
            key = key.Substring(0, 8);
            iv = iv.Substring(0, 8); // 添加向量

            try
            {
                // DES needs an 8-byte key and IV; non-ASCII characters among the first eight make
                // the UTF-8 bytes longer, the setters throw, and the method returns an empty
                // string.
                SymmetricAlgorithm des = new DESCryptoServiceProvider();
                des.Key = Encoding.UTF8.GetBytes(key);
                des.IV = Encoding.UTF8.GetBytes(iv);

                // 建立加密对象的密钥和偏移量
                ICryptoTransform desEncrypt = des.CreateEncryptor();

                byte[] inputByteArray = Encoding.UTF8.GetBytes(originalValue);
                MemoryStream ms = new MemoryStream();

                CryptoStream cs = new CryptoStream(ms, desEncrypt, CryptoStreamMode.Write);
                cs.Write(inputByteArray, 0, inputByteArray.Length);
                // Writes the padded final block; without it the last partial block would be
                // missing from ms.
                cs.FlushFinalBlock();
                cs.Close();
                // MemoryStream.ToArray still returns the written bytes after the CryptoStream has
                // closed it.
                return Convert.ToBase64String(ms.ToArray());
            }
            catch 
            {
                // Any failure yields an empty string rather than an exception.
                return "";
            }
        }

        /// <summary>
        /// 获取站点url
        /// </summary>
        /// <param name="databaseName">数据库</param>
        /// <returns></returns>
        private string getSiteUrl(string databaseName)
        {
            string siteRegPath = string.Empty;
            List<string> paths = new List<string>();

            // 读取注册表
            string baseRegPath = "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
            // Opens the uninstall list under the 32-bit node; a missing key leaves paths empty,
            // and the method then returns an empty string.
            RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(baseRegPath);
            if (registryKey != null && registryKey.SubKeyCount > 0)
            {
                string[] subKeyNames = registryKey.GetSubKeyNames();
                foreach (string subKeyName in subKeyNames)
                {
                    // Keeps subkeys whose names contain "." followed by "{" and one of the six
                    // database prefixes, at any position after the first character.
                    if (subKeyName.IndexOf(".{EY") > 0
                        || subKeyName.IndexOf(".{ES") > 0
                        || subKeyName.IndexOf(".{EW") > 0
                        || subKeyName.IndexOf(".{WT") > 0
                        || subKeyName.IndexOf(".{EB") > 0
                        || subKeyName.IndexOf(".{BF") > 0)
                    {
                        var path = string.Format("{0}\\{1}", baseRegPath, subKeyName);
                        paths.Add(path);
                    }
                }
            }

            if (registryKey != null)
            {
                registryKey.Close();
            }

            foreach (string path in paths)
            {
                if (path.IndexOf(".{EW") > -1
                    || path.IndexOf(".{EY") > -1
                    || path.IndexOf(".{WT") > -1
                    || path.IndexOf(".{ES") > -1
                    || path.IndexOf(".{EB") > -1
                    || path.IndexOf(".{BF") > -1)
                {
                    // Each read opens the key afresh through GetRegistryValue; Convert.ToString
                    // turns missing values into empty strings.
                    var dbName = Convert.ToString(GetRegistryValue(path, "DBName"));
                    var appCode = Convert.ToString(GetRegistryValue(path, "AppCode"));
                    var registerInfo = Convert.ToString(GetRegistryValue(path, "RegisterInfo"));

                    // The app code must occur anywhere in the upper-case list string, and DBName
                    // must equal the requested name ignoring case and surrounding spaces; the
                    // first matching entry wins.
                    if (!string.IsNullOrEmpty(appCode) &&
                        "ESHOP5,EYBABY6|EYBABY6.5,EWEIGHT5|EWEIGHT5.5|EWEIGHT5.7,ESXN6,EBEAUTY5.5,ESHOPFS5".Contains(appCode.ToUpper()) &&
                        dbName.ToLower().Trim().Equals(databaseName.ToLower().Trim()))
                    {
                        siteRegPath = registerInfo;
                        break;
                    }
                }
            }

            string url = string.Empty;
            if (!string.IsNullOrEmpty(siteRegPath))
            {
                // Drops the first 19 characters of RegisterInfo; a shorter value throws, and
                // Report's catch absorbs it.
                string sitePath = siteRegPath.Substring(19);
                // Redirects every "SOFTWARE" segment into the 32-bit node, which matches the
                // 64-bit view GetRegistryKey opens on a 64-bit OS.
                sitePath = sitePath.Replace("SOFTWARE", "SOFTWARE\\WOW6432Node"); //注册表路径地址
                // The database's own subkey under that path holds the site address.
                var webAddress = GetRegistryValue(sitePath + "\\" + databaseName, "WebAddress");
                if (webAddress != null)
                {
                    url = webAddress.ToString();
                }
            }

            // Empty when no entry matched or no WebAddress value exists.
            return url;
        }

        /// <summary>
        /// 根据注册表路径获取Key
        /// </summary>
        /// <param name="keyPath"></param>
        /// <returns></returns>
        private static RegistryKey GetRegistryKey(string keyPath)
        {
            // The view follows the OS bitness, not the process bitness, so callers name
            // WOW6432Node in the path themselves.
            RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
            if (!string.IsNullOrEmpty(keyPath))
            {
                // Disposes the base key once the subkey is opened; the returned subkey, or null
                // when absent, belongs to the caller.
                using (rk)
                {
                    return rk.OpenSubKey(keyPath);
                }
            }

            // With no path, the base key itself is returned and the caller must dispose it.
            return rk;
        }

        /// <summary>
        /// 获取注册表项，returns 若值不存在则返回NULL
        /// </summary>
        /// <param name="keyPath"></param>
        /// <param name="keyName"></param>
        /// <returns></returns>
        private static object GetRegistryValue(string keyPath, string keyName)
        {
            using (RegistryKey rk = GetRegistryKey(keyPath))
            {
                // Null when either the key or the value is missing; the key is disposed before
                // returning.
                return rk != null ? rk.GetValue(keyName) : null;
            }
        }

        /// <summary>
        /// 发送POST请求
        /// </summary>
        /// <param name="url"></param>
        /// <param name="data"></param>
        /// <param name="header"></param>
        /// <param name="contentType"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        private static string Post(string url, string data, Dictionary<string, object> header = null, string contentType = "application/x-www-form-urlencoded", int? timeout = null)
        {
            HttpWebRequest web = WebRequest.Create(url) as HttpWebRequest;
            if (header != null && header.Count > 0)
            {
                foreach (KeyValuePair<string, object> kv in header)
                {
                    web.Headers.Add(kv.Key, kv.Value.ToString());
                }
            }

            if (timeout.HasValue)
            {
                web.Timeout = timeout.Value;
            }
            else
            {
                // Timeout is in milliseconds, so the default is 10 seconds.
                web.Timeout = 10 * 1000;
            }

            web.Method = "POST";
            web.ContentType = contentType;
            byte[] buffer = Encoding.UTF8.GetBytes(data);
            // ContentLength counts UTF-8 bytes, not characters.
            web.ContentLength = buffer.Length;
            using (Stream requestStream = web.GetRequestStream())
            {
                requestStream.Write(buffer, 0, buffer.Length);
            }

            // GetResponse throws WebException for non-success statuses and timeouts.
            HttpWebResponse response = web.GetResponse() as HttpWebResponse;
            Stream responseStream = response.GetResponseStream();
            string result = string.Empty;

            using (StreamReader reader = new StreamReader(responseStream, Encoding.UTF8))
            {
                result = reader.ReadToEnd();
                if (result != null)
                {
                    // Strips surrounding double quotes, so a reply that is a JSON string reaches
                    // Report without them.
                    result = result.Trim('"');
                }
            }
            // Disposing the reader closed the response stream; Close then releases the response
            // itself.
            response.Close();
            return result;
        }
    }
}
