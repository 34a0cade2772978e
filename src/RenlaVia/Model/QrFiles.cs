/*
 * Fetches the device's list of QR-code files from a cloud endpoint and falls back to the copy kept
 * in LocalConfig. Sync sends a signed GET and returns at once; the callback, on another thread,
 * parses a JSON array of CloudFile, skips entries of type 255, saves each remaining one to
 * LocalConfig and replaces Files. A 200 reply and each caught failure end by posting QrSyncDone to
 * the WPF dispatcher, so the app learns the list is ready whether it came from the server or from
 * the local copy.
 */
using RenlaVia.Utils;
using Presenter.Controls;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Windows;

namespace RenlaVia.Model
{
    internal class QrFiles
    {
        /// <summary>
        /// The vender and device ID feed both the file hash and the signed text.
        /// </summary>
        string Vender;
        string Model;
        string DeviceId;

        /// <summary>
        /// Per instance, created on first use by InitCookies.
        /// </summary>
        CookieContainer Cookies;

        private string uploadUrl = LocalConfig.CloudUrl("https://cloud.example/ul/");

        /// <summary>
        /// Replaced as a whole by a non-empty server list or by SyncLocal.
        /// </summary>
        internal List<CloudFile> Files = new List<CloudFile>();

        internal QrFiles(string vender, string model, string deviceId)
        {
            Vender = vender;
            Model = model;
            DeviceId = deviceId;
        }

        internal bool Empty()
        {
            if (Files == null || Files.Count == 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Hashes Vender and DeviceId followed by the file's bytes with MD5 and keeps the first 8
        /// of the 16 digest bytes, read big-endian: a digest starting 0123456789ABCDEF becomes
        /// 0x0123456789ABCDEF. The whole file is read into memory.
        /// </summary>
        private ulong GetHash(string path)
        {
            string dev = Vender + DeviceId;
            byte[] deviceBytes = Encoding.UTF8.GetBytes(dev);

            byte[] fileBytes = File.ReadAllBytes(path);

            //拼接
            byte[] hashSource = new byte[deviceBytes.Length + fileBytes.Length];
            deviceBytes.CopyTo(hashSource, 0);
            fileBytes.CopyTo(hashSource, deviceBytes.Length);

            //hash算法
            MD5 md5 = MD5.Create();
            byte[] hash = md5.ComputeHash(hashSource);

            string hex = "0x" + BitConverter.ToString(hash).Replace("-", "").Substring(0, 16);

            return Convert.ToUInt64(hex, 16);
        }

        private string GetAuthorization(string filename, UInt32 filesize, UInt64 hash, UInt32 index)
        {
            // The culture name, such as en-US, goes into the signed text as l.
            string locale = Thread.CurrentThread.CurrentCulture.Name;
            byte[] rnd = new byte[4];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(rnd);
            }
            // The sign bit is cleared so the nonce is non-negative.
            int rand = BitConverter.ToInt32(rnd, 0) & Int32.MaxValue;

            //签名原文
            string ts = "a=" + rand.ToString();
            ts += "&c=" + filesize.ToString();
            ts += "&d=" + DeviceId;
            // The name is URL-encoded as UTF-8 so spaces, & and non-ASCII characters cannot break
            // the key=value text.
            ts += "&n=" + HttpUtility.UrlEncode(filename, Encoding.UTF8);
            ts += "&h=" + hash.ToString();
            ts += "&i=" + index.ToString();
            ts += "&l=" + locale;
            ts += "&m=" + this.Model;
            ts += "&t=" + StaticMethods.GetTimeStamp(false).ToString();
            ts += "&v=" + this.Vender;

            //签名key
            StringBuilder key = new StringBuilder();
            key.Append("YOUR_UPLOAD_KEY");

            //HMAC签名
            var hmac = new HMACSHA1();
            hmac.Key = Encoding.UTF8.GetBytes(key.ToString());
            byte[] src = Encoding.UTF8.GetBytes(ts);
            byte[] hash2 = hmac.ComputeHash(src);

            //拼接
            byte[] rst = new byte[src.Length + hash2.Length];
            // The header value is the 20-byte HMAC followed by the plaintext, Base64-encoded.
            hash2.CopyTo(rst, 0);
            src.CopyTo(rst, hash2.Length);

            //base64编码
            return Convert.ToBase64String(rst);
        }

        private CookieContainer InitCookies()
        {
            if (Cookies == null)
            {
                Cookies = new CookieContainer();
            }
            return Cookies;
        }

        internal void Sync()
        {
            // Sync signs with an empty name and zeros for size, hash and index.
            string authorization = GetAuthorization("", 0, 0, 0);

            HttpWebRequest request = null;
            bool bRequestAbort; //是否终止请求

            try
            {
                request = (HttpWebRequest)WebRequest.Create(uploadUrl);
                typeof(ServicePoint).GetProperty("HttpBehaviour", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(request.ServicePoint, (byte)0, null);
                request.Method = "GET";
                request.Timeout = 3000;
                request.KeepAlive = true;
                request.ServicePoint.Expect100Continue = false;
                request.CookieContainer = InitCookies();
                request.Referer = uploadUrl;
                request.Headers["Authorization"] = authorization;
                request.KeepAlive = true;
                request.ProtocolVersion = HttpVersion.Version11;

                // The callback captures this flag and sets and reads it on its own thread after
                // Sync has returned.
                bRequestAbort = false;
                // The request is passed as the async state and recovered in the callback as req.
                request.BeginGetResponse(asyncResult =>
                {
                    try
                    {
                        HttpWebRequest req = asyncResult.AsyncState as HttpWebRequest;
                        using HttpWebResponse response = (HttpWebResponse)req.EndGetResponse(asyncResult);
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            string connection = response.Headers["Connection"];
                            if (connection != null && connection.ToLower() == "close")
                            {
                                bRequestAbort = true;
                            }

                            // 网页都是UTF8编码的
                            string content = new StreamReader(response.GetResponseStream(), Encoding.UTF8).ReadToEnd();
                            Trace.WriteLine(string.Format("二维码同步返回: {0}", content));

                            byte[] data = Encoding.UTF8.GetBytes(content);
                            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(CloudFile[]));
                            // A body that is not a JSON array of CloudFile throws here and ends in
                            // the general catch, which loads the local copy.
                            CloudFile[] qrfs = (CloudFile[])ser.ReadObject(new MemoryStream(data));

                            // A null or empty array leaves Files and LocalConfig unchanged, though
                            // QrSyncDone is still posted.
                            if (qrfs != null && qrfs.Length > 0)
                            {
                                Files = new List<CloudFile>();
                                foreach (CloudFile file in qrfs)
                                {
                                    if (file.Type == 255)
                                    {
                                        //fake file
                                        continue;
                                    }

                                    Files.Add(file);
                                    // Each kept file is saved to LocalConfig under its Index.
                                    LocalConfig.SetQrFile(file.Index, file);
                                }
                            }
                            // On an error the catches below load Files from LocalConfig and
                            // raise QrSyncDone instead.
                            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                var presenterApp = (Presenter.App)Application.Current;
                                presenterApp.QrSyncDone();
                            }), new object[] { });
                        }

                        response.Close();
                        if (bRequestAbort == true)
                        {
                            req.Abort();
                        }
                    }
                    catch (WebException e1)
                    {
                        // An HTTP error status is logged by its number, such as 404, and a network
                        // failure by the full exception; both fall back to the local copy.
                        if (e1.Response != null && e1.Response is HttpWebResponse)
                        {
                            int code = (int)((HttpWebResponse)e1.Response).StatusCode;
                            Trace.WriteLine(string.Format("二维码同步返回: {0}", code));
                        }
                        else
                        {
                            Trace.WriteLine(string.Format("二维码同步异常: {0}", e1.ToString()));
                        }
                        SyncLocal();
                    }
                    catch (Exception e2)
                    {
                        Trace.WriteLine(string.Format("二维码同步异常: {0}", e2.ToString()));
                        SyncLocal();
                    }
                }, request);
            }
            catch (Exception e)
            {
                // Failures while building or starting the request land here on the caller's
                // thread; the request is aborted and the local copy loads at once.
                Trace.WriteLine(string.Format("二维码同步异常: {0}", e.ToString()));
                if (request != null)
                {
                    request.Abort();
                }

                SyncLocal();
            }
        }

        /// <summary>
        /// The local copy stands in when the request cannot be made or the server answers with
        /// an error.
        /// </summary>
        private void SyncLocal()
        {
            Files = LocalConfig.GetQrFiles();
            // BeginInvoke runs QrSyncDone on the UI thread, because SyncLocal is reached both from
            // the callback's thread and from Sync's caller.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                var presenterApp = (Presenter.App)Application.Current;
                presenterApp.QrSyncDone();
            }), new object[] { });
        }
    }
}
