// Stand-ins for what CloudPlatformClient.Report talks to outside the library, on this machine:
// - the product's installer: registers each site of sites.json in the registry (Mono's, under MONO_REGISTRY_PATH);
// - the product's site server with its licence dongle (a device): answers api/pos/GetGrantInfoSoftV2 with the site's grant;
// - the monitor platform: decrypts the posted report, prints it and answers with it.
namespace TraceCloudPlatform.External.Stubs
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using System.Web.Script.Serialization;

    using Microsoft.Win32;

    public static class Program
    {
        private const string UninstallPath = "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall";

        /// <summary>
        /// 平台收到的上报（已解密）
        /// </summary>
        public static readonly List<string> Received = new List<string>();

        public static void Main(string[] args)
        {
            Start(args.Length > 0 ? int.Parse(args[0]) : 5080);
            Console.WriteLine("Stand-ins ready; Ctrl+C stops them.");
            Thread.Sleep(Timeout.Infinite);
        }

        public static void Start(int port)
        {
            var serializer = new JavaScriptSerializer();
            var sites = serializer.Deserialize<List<Site>>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sites.json")));
            foreach (Site site in sites)
            {
                Register(site, port);
            }

            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://*:{0}/", port));
            listener.Start();
            new Thread(() => { while (true) Serve(listener.GetContext(), sites, serializer); }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// 如安装程序所写：卸载项的 RegisterInfo 指向保存站点 WebAddress 的键
        /// </summary>
        private static void Register(Site site, int port)
        {
            string name = "Site.{" + site.DBName + "}";
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(UninstallPath + "\\" + name))
            {
                key.SetValue("DBName", site.DBName);
                key.SetValue("AppCode", site.AppCode);
                key.SetValue("RegisterInfo", "HKEY_LOCAL_MACHINE\\SOFTWARE\\Site");
            }

            using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\WOW6432Node\\Site\\" + site.DBName))
            {
                key.SetValue("WebAddress", string.Format("http://127.0.0.1:{0}/{1}/", port, site.DBName.ToLower()));
            }

            // Mono stores key names lower-cased; a link under the installer's name lists the key as it was written.
            string folder = Path.Combine(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH"), "LocalMachine", UninstallPath.ToLower().Replace('\\', '/'));
            symlink(name.ToLower(), Path.Combine(folder, name));
        }

        [DllImport("libc")]
        private static extern int symlink(string target, string linkPath);

        private static void Serve(HttpListenerContext context, List<Site> sites, JavaScriptSerializer serializer)
        {
            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            string path = context.Request.Url.AbsolutePath.ToLower();
            string answer = null;
            if (path == "/traceplatform/api/app/report")
            {
                answer = Decrypt(body);
                Received.Add(answer);
                Console.WriteLine("Platform received: " + answer);
            }
            else
            {
                Site site = sites.Find(s => path == "/" + s.DBName.ToLower() + "/api/pos/getgrantinfosoftv2");
                if (site != null)
                {
                    // 站点返回 JSON 字符串，其 Data 本身也是 JSON 字符串
                    var info = new Dictionary<string, object> { { "Code", 0 }, { "Data", serializer.Serialize(site.Grant) }, { "Message", "" }, { "Version", "V2" } };
                    answer = serializer.Serialize(serializer.Serialize(info));
                }
            }

            context.Response.StatusCode = answer == null ? 404 : 200;
            byte[] buffer = Encoding.UTF8.GetBytes(answer ?? string.Empty);
            context.Response.OutputStream.Write(buffer, 0, buffer.Length);
            context.Response.Close();
        }

        /// <summary>
        /// 平台一侧的 DES 解密：密钥与向量由客户端 DESEncrypt 的同一密钥串得出
        /// </summary>
        private static string Decrypt(string base64)
        {
            byte[] key = Encoding.UTF8.GetBytes(("YOUR_DES_KEY" + "12345678").Substring(0, 8));
            using (var des = new DESCryptoServiceProvider { Key = key, IV = key })
            {
                byte[] data = Convert.FromBase64String(base64);
                return Encoding.UTF8.GetString(des.CreateDecryptor().TransformFinalBlock(data, 0, data.Length));
            }
        }

        private sealed class Site
        {
            public string DBName { get; set; }

            public string AppCode { get; set; }

            public Dictionary<string, object> Grant { get; set; }
        }
    }
}
