/*
 * Buffers log lines in a static queue and uploads them in batches by HTTPS POST, beside one-off
 * exception and device-registration reports. WriteLine only enqueues; Enable starts one background
 * thread that wakes about once a minute, drains the queue and posts it as a JSON array, gzipped
 * once the body reaches 512 bytes. Each request carries an Authorization header: an HMAC-SHA1 over
 * a key=value string of app name, build date, device fields, nonce and timestamp, followed by that
 * string and Base64-encoded. Queue, cookies and the reported-device set are static and shared by
 * all callers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using RenlaVia.Device;
using RenlaVia.Utils;
using Presenter;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace RenlaVia.Model
{
    internal class LogCollect
    {
        /// <summary>
        /// The worker checks this on each wakeup; while it is false, queued lines stay in the queue
        /// and the thread keeps running.
        /// </summary>
        static bool logEnabled = false;
        static Thread logThread = null;
        static string collectUrl = "https://cloud.example/cl";
        static ConcurrentQueue<string> logQueue = new ConcurrentQueue<string>();
        /// <summary>
        /// Used as a set of device IDs already reported in this process; only the keys matter.
        /// </summary>
        static ConcurrentDictionary<string, string> deviceIds = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Shared by all posts and created on first use by InitCookies.
        /// </summary>
        static CookieContainer Cookies;

        static CancellationTokenSource threadTokenSource;
        static CancellationToken threadToken;
        /// <summary>
        /// Lets Shutdown wake the worker out of its timed wait.
        /// </summary>
        static AutoResetEvent threadResetEvent;

        static string GetAuthorization(string vender = null, string model = null, string deviceId = null)
        {
            //日期与时间戳初始化
            DateTime dateBegin = new DateTime(2000, 1, 1);
            // The assembly version's Build counts days after the first day of 2000 and Revision
            // adds seconds; only the resulting day reaches the signed text, as yyyyMMdd.
            dateBegin = dateBegin.AddDays(Assembly.GetExecutingAssembly().GetName().Version.Build);
            DateTime utime = dateBegin.AddSeconds(Assembly.GetExecutingAssembly().GetName().Version.Revision);

            //参数默认值处理
            if (vender == null || vender.Length == 0)
            {
                // Null or empty arguments are filled from DeviceHid, so Post's call without
                // arguments signs with the current device.
                vender = DeviceHid.GetDeviceVender();
            }
            if (deviceId == null || deviceId.Length == 0)
            {
                deviceId = DeviceHid.GetDeviceId();
            }
            if (model == null || model.Length == 0)
            {
                model = DeviceHid.GetDeviceModel();
            }

            //生成随机数
            byte[] rnd = new byte[4];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(rnd);
            }
            // Masking with Int32.MaxValue clears the sign bit, so the nonce runs from 0 to
            // 2147483647.
            int rand = BitConverter.ToInt32(rnd, 0) & Int32.MaxValue;

            //签名原文
            string ts = "a=" + Assembly.GetExecutingAssembly().GetName().Name;
            // Keys are appended in alphabetical order, a, c, d, e, m, r, t, v, and e is fixed at
            // 180.
            ts += "&c=" + utime.ToString("yyyyMMdd");
            ts += "&d=" + deviceId;
            ts += "&e=180";
            ts += "&m=" + model;
            ts += "&r=" + rand.ToString();
            ts += "&t=" + StaticMethods.GetTimeStamp(false).ToString();
            ts += "&v=" + vender;

            //签名key
            StringBuilder key = new StringBuilder();
            key.Append("YOUR_COLLECT_KEY");

            //HMAC签名
            var hmac = new HMACSHA1();
            hmac.Key = Encoding.UTF8.GetBytes(key.ToString());
            byte[] src = Encoding.UTF8.GetBytes(ts);
            byte[] hash = hmac.ComputeHash(src);

            //拼接
            byte[] rst = new byte[src.Length + hash.Length];
            // HMAC-SHA1 gives 20 bytes, so the first 20 decoded bytes of the header are the
            // signature and the rest is the signed text.
            hash.CopyTo(rst, 0);
            src.CopyTo(rst, hash.Length);

            //base64编码
            return Convert.ToBase64String(rst);
        }

        static CookieContainer InitCookies()
        {
            if (Cookies == null)
            {
                Cookies = new CookieContainer();
            }
            return Cookies;
        }

        static void Post(byte[] body, string path, string authorization = null)
        {
            HttpWebRequest request = null;

            try
            {
                if (authorization == null || authorization.Length == 0)
                {
                    // With no header given, each post signs afresh and so carries a new nonce and
                    // timestamp.
                    authorization = GetAuthorization();
                }

                string url = collectUrl + "/" + path;

                request = (HttpWebRequest)WebRequest.Create(url);
                // This sets a non-public ServicePoint property by reflection where the runtime has
                // it; where it is absent, the request goes out without it.
                typeof(ServicePoint).GetProperty("HttpBehaviour", BindingFlags.Instance | BindingFlags.NonPublic)
                ?.SetValue(request.ServicePoint, (byte)0, null);
                request.Method = "POST";
                request.KeepAlive = true;
                // With Expect100Continue off, the body goes out at once instead of waiting for an
                // interim 100 reply.
                request.ServicePoint.Expect100Continue = false;
                request.ContentLength = body.Length;
                request.CookieContainer = InitCookies();
                request.Referer = url;
                request.Headers["Authorization"] = authorization;
                request.KeepAlive = true;
                request.ProtocolVersion = HttpVersion.Version11;

                using (Stream post = request.GetRequestStream())
                {
                    post.Write(body, 0, body.Length);
                }

                bool bRequestAbort = false;
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    string connection = response.Headers["Connection"];
                    // A 200 reply with Connection: close ends the kept-alive connection; the
                    // request is aborted only after the response has been closed.
                    if (connection != null && connection.ToLower() == "close")
                    {
                        bRequestAbort = true;
                    }
                }
                response.Close();

                if (bRequestAbort == true)
                {
                    request.Abort();
                }
            }
            catch (WebException)
            {
                // The batch is already dequeued, so a network or HTTP error drops it; nothing is
                // retried.
                if (request != null)
                {
                    request.Abort();
                }
                Trace.WriteLine(string.Format("日志上传放弃"));
            }
            catch (Exception e)
            {
                Trace.WriteLine(string.Format("日志上传异常: {0}", e.ToString()));
                if (request != null)
                {
                    request.Abort();
                }
            }
        }

        internal static void ListReport(List<string> lines, string path, string auth = null)
        {
            if (lines != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(ListToJson(lines));
                if (bytes.Length < 512)
                {
                    Post(bytes, path, auth);
                }
                else
                {
                    var ms = new MemoryStream();
                    // leaveOpen is true, so closing the GZipStream flushes its last block without
                    // closing ms, whose bytes ToArray then reads.
                    var gzip = new GZipStream(ms, CompressionMode.Compress, true);
                    gzip.Write(bytes, 0, bytes.Length);
                    gzip.Close();

                    Post(ms.ToArray(), path, auth);
                }
            }
        }
        
        // 线程体
        private static void LogThread()
        {
            while (threadToken.IsCancellationRequested == false)
            {
                // Next(0, 10) returns 0 to 9, so the wait is 60 to 69 seconds; a 7 gives 67000 ms.
                // Shutdown's Set ends the wait early.
                Random rd = new Random();
                int milliseconds = (60 + rd.Next(0, 10)) * 1000;
                threadResetEvent.WaitOne(milliseconds);
                // While disabled the queue grows, held to 10000 entries by WriteLine.
                if (logEnabled == true && logQueue.Count > 0)
                {
                    //把所有日志出列后上传
                    List<string> lines = new List<string>();
                    while (logQueue.Count > 0)
                    {
                        string str;
                        if (logQueue.TryDequeue(out str))
                        {
                            lines.Add(str);
                        }
                    }
                    ListReport(lines, "log");
                }
            }
        }

        internal static void ExceptionReport(string message)
        {
            // Posted at once on the caller's thread, with no queue and no check of the enable
            // flag.
            ListReport(new List<string> { "[" + DateTime.Now.ToString("M/d H:mm:ss") + "] " + message }, "exception");
        }

        internal static void DeviceReport(string vender, string model, string deviceId)
        {
            // All three values are required and the device ID must be non-empty; the signature
            // uses these values rather than DeviceHid.
            if (vender != null && model != null && deviceId != null && deviceId.Length > 0)
            {
                string auth = GetAuthorization(vender, model, deviceId);

                // Each device ID is reported at most once per process run.
                if (deviceIds.TryGetValue(deviceId, out _) == false)
                {
                    deviceIds[deviceId] = "";
                    ListReport(new List<string> { "[" + DateTime.Now.ToString("M/d H:mm:ss") + "] 设备注册" }, "device", auth);
                }
            }
        }
        
        internal static void Enable()
        {
            if (logThread == null)
            {
                // A single-space line is queued so the first wakeup has something to drain;
                // ListToJson drops lines shorter than two characters, so on its own that batch
                // posts as [].
                logQueue.Enqueue(" ");
                
                // 创建工作线程
                threadResetEvent = new AutoResetEvent(false);
                threadTokenSource = new CancellationTokenSource();
                threadToken = threadTokenSource.Token;
                logThread = new Thread(LogThread);
                logThread.Start();
            }
            // After Disable this only sets the flag again; the thread already running is reused.
            logEnabled = true;
        }

        internal static void Disable()
        {
            logEnabled = false;
        }
        
        internal static void WriteLine(string message)
        {
            logQueue.Enqueue(message);
            // Beyond 10000 entries the oldest line is dropped, so the newest ones are kept.
            if (logQueue.Count > 10000)
            {
                logQueue.TryDequeue(out _);
            }
        }
        
        internal static void Initialize(bool enable = false)
        {
            if (enable == true)
            {
                Enable();
            }
        }

        /// <summary>
        /// Cancels and wakes the worker and waits for its loop to end before the handles go;
        /// logThread stays set, so Enable will not start a new thread after this.
        /// </summary>
        internal static void Shutdown()
        {
            threadTokenSource?.Cancel();
            threadResetEvent?.Set();
            logThread?.Join();
            threadTokenSource?.Dispose();
            threadResetEvent?.Dispose();
        }

        internal static string ListToJson(List<string> list)
        {
            //拼接为Json文本
            StringBuilder content = new StringBuilder();
            content.Append("[");
            foreach (string str in list)
            {
                // Lines shorter than two characters are skipped, which drops empty strings and
                // Enable's single-space line.
                if (str.Length >= 2)
                {
                    content.Append("\"");
                    // Backslashes and quotes are escaped, and control characters as \u00XX.
                    content.Append(Regex.Replace(str.Replace("\\", "\\\\").Replace("\"", "\\\""), "[\\x00-\\x1f]", m => "\\u" + ((int)m.Value[0]).ToString("x4")));
                    content.Append("\",");
                }
            }
            // Strips the comma after the last entry; with nothing appended the length is 1 and the
            // result is []. For ab and c the output is ["ab"], since c is too short.
            if (content.Length > 1)
            {
                content.Remove(content.Length - 1, 1);
            }
            content.Append("]");

            return content.ToString();
        }
    }
}
