/*
 * Checks a web service for a newer build, downloads the setup executable into a per-user folder,
 * and applies it through a generated batch file. UpdateCheck sends a signed GET, parses the JSON
 * reply into the request's Result and passes control to DownloadOrConfirm. DownloadOrConfirm
 * either confirms a package that is already verified or starts an asynchronous download on the
 * shared WebClient. The WebClient handlers report progress and, on success, write the XML
 * description that HasNewVersion later reads together with the executable's MD5. UpdateApply needs
 * that pair in place, and listeners follow each stage through UpdateEvent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;
using System.Xml.Linq;
using RenlaVia.Utils;

namespace Presenter.Updater
{
	class Updater : IDisposable
	{
		static private Updater instance;

		/// <summary>
		/// Kept for the life of the instance so cookies set during one version check are sent with
		/// the next; InitCookies fills it lazily.
		/// </summary>
		CookieContainer Cookies;
		/// <summary>
		/// One client serves every download; its handlers are attached once in the constructor and
		/// find their request through the user state.
		/// </summary>
		WebClient dlClient;
		/// <summary>
		/// Last percentage reported, so progress events fire only when the whole-number value
		/// changes; reset to 0 after a successful download.
		/// </summary>
		int dlPercent;

		/// <summary>
		/// Created on first read, and versionUrl is passed through LocalConfig.CloudUrl only at
		/// that moment, so later reads reuse the rewritten address.
		/// </summary>
		static internal Updater Instance
		{
			get
			{
				if (instance == null)
				{
					instance = new Updater();
					instance.versionUrl = LocalConfig.CloudUrl(instance.versionUrl);
				}
				return instance;
			}
		}

		internal EventHandler<UpdaterEventArgs> UpdateEvent;

		internal string versionUrl = "https://updates.example/updater/version";
		/// <summary>
		/// Folder for the setup executable, its XML description and the batch file, under the
		/// user's local application data and named after this assembly.
		/// </summary>
		string downloadPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\" + Assembly.GetExecutingAssembly().GetName().Name + @"\download";
		string setupExe = "AiPresenter.exe";
		string setupXml = "AiPresenter.xml";
		string setupBat = "AiPresenter.bat";

		internal Updater()
		{
			UpdateEvent = null;
			dlClient = new WebClient();
			dlPercent = 0;

			dlClient.DownloadFileCompleted += new AsyncCompletedEventHandler((sender, args) => {
				UpdaterRequest req = args.UserState as UpdaterRequest;
				// A failed or cancelled download writes no XML and reports Ready with percentage
				// 0, so no Confirm follows for this request.
				if (args.Error != null || args.Cancelled)
				{
					Trace.WriteLine(string.Format("版本{0}升级包下载失败: {1}", req.Result.Version, args.Error));
					UpdateEvent?.Invoke(sender, new UpdaterEventArgs(req, UpdaterEvent.Ready));
					return;
				}
				// Written only after a successful download; HasNewVersion needs this file next to
				// the executable and checks the MD5 stored here against that executable.
				XmlTextWriter writer = new XmlTextWriter(downloadPath + @"\" + setupXml, Encoding.UTF8);
				writer.Formatting = Formatting.Indented;
				writer.WriteStartDocument();
				writer.WriteStartElement("XML");
				writer.WriteStartElement("Version");
				writer.WriteValue(req.Result.Version);
				writer.WriteEndElement();
				writer.WriteStartElement("MD5");
				writer.WriteValue(req.Result.MD5);
				writer.WriteEndElement();
				writer.WriteStartElement("URL");
				writer.WriteCData(req.Result.Url);
				writer.WriteEndElement();
				writer.WriteStartElement("Description");
				writer.WriteCData(req.Result.Description);
				writer.WriteEndElement();
				writer.WriteEndElement();
				writer.WriteEndDocument();
				writer.Flush();
				writer.Close();

				Trace.WriteLine(string.Format("版本{0}升级包下载完成", req.Result.Version));
				
				dlPercent = 0;
				// The package and its description are in place: the update can be applied now.
				UpdateEvent?.Invoke(sender, new UpdaterEventArgs(req, UpdaterEvent.Confirm, 100));
			});

			dlClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler((sender, args) => {
				// Without a content length the total is unknown and no percentage is reported.
				double percent = args.TotalBytesToReceive > 0 ? 100 * args.BytesReceived / args.TotalBytesToReceive : 0;
				// Both byte counts are long integers, so the division truncates before the
				// conversion to double: 512 of 1024 bytes gives 50, and 1023 of 1024 gives 99.
				int realPercent = (int)percent;
				// 100 % is left to the completion handler, which confirms once the package is written.
				if(realPercent != dlPercent && realPercent < 100)
				{
					dlPercent = realPercent;
					UpdaterRequest req = args.UserState as UpdaterRequest;
					UpdateEvent?.Invoke(sender, new UpdaterEventArgs(req, UpdaterEvent.Downloading, (int)percent));
				}
			});
		}

		ulong GetVersion(string version)
		{
			ulong verCode = 0;
			foreach (string verNumStr in version.Split(new[] { "." }, StringSplitOptions.None))
			{
				verCode <<= 16;
				verCode += Convert.ToUInt16(verNumStr);
			}
			return verCode;
		}

		/// <summary>
		/// Returns the 32-character lowercase hex MD5 of the file, or null when opening, reading or
		/// hashing throws.
		/// </summary>
		string GetMD5FromFile(string fileName)
		{
			try
			{
				FileStream file = new FileStream(fileName, FileMode.Open, FileAccess.Read);
				MD5 md5 = new MD5CryptoServiceProvider();
				byte[] retVal = md5.ComputeHash(file);
				file.Close();

				StringBuilder sb = new StringBuilder();
				for (int i = 0; i < retVal.Length; i++)
				{
					sb.Append(retVal[i].ToString("x2"));
				}
				return sb.ToString();
			}
			catch (Exception)
			{
			}
			return null;
		}

		internal bool HasNewVersion()
		{
			return HasNewVersion(out _);
		}

		/// <summary>
		/// True only when both files exist, the recorded version is above this assembly's version,
		/// and the MD5 is either empty or matches the file ignoring case. A 32-character MD5 that
		/// does not match deletes both files, so the next check downloads again. An MD5 of any
		/// other nonzero length returns false and leaves the files. A missing Version or MD5
		/// element ends in the catch and returns false.
		/// </summary>
		bool HasNewVersion(out string version)
		{
			try
			{
				string strXmlPath = downloadPath + @"\" + setupXml;
				string strExePath = downloadPath + @"\" + setupExe;

				if (File.Exists(strXmlPath) && File.Exists(strExePath))
				{
					XElement root = XElement.Load(strXmlPath);
					string strNewVersion = root.Element("Version").Value;

					ulong NewVersion = GetVersion(strNewVersion);
					// Compared with the running assembly, not with the server's latest version;
					// DownloadOrConfirm makes that second comparison.
					ulong LocalVersion = GetVersion(Assembly.GetExecutingAssembly().GetName().Version.ToString());

					if (NewVersion > LocalVersion)
					{
						string md5String = root.Element("MD5").Value;
						if (null != md5String && 32 == md5String.Length)
						{
							if (md5String.Equals(GetMD5FromFile(strExePath), StringComparison.OrdinalIgnoreCase))
							{
								version = strNewVersion;
								return true;
							}
							else
							{
								Trace.WriteLine("MD5 code error.");
								File.Delete(strXmlPath);
								File.Delete(strExePath);
							}
						}
						else if (null == md5String || 0 == md5String.Length)
						{
							version = strNewVersion;
							return true;
						}
					}
				}
			}
			catch (Exception)
			{
			}
			version = "";
			return false;
		}

		/// <summary>
		/// Returns true once the batch process has started; the copy over the running executable
		/// happens later inside that process, so a failed copy is not seen here.
		/// </summary>
		internal bool UpdateApply()
		{
			try
			{
				if (!HasNewVersion())
				{
					return false;
				}

				string strBatPath = downloadPath + @"\" + setupBat;
				string strAppPath = Process.GetCurrentProcess().MainModule.FileName;
				string strExePath = downloadPath + @"\" + setupExe;

                // cmd reads the batch file in the system's code page, not in UTF-8.
                var ansi = Encoding.GetEncoding(0);
                using (FileStream fs = new FileStream(strBatPath, FileMode.Create))
                {
					// Pinging the loopback address five times pauses about four seconds before the
					// copy, giving the current process that long to end and release its
					// executable.
					string strHead = "@echo off\r\nping -n 5 127.1 > nul 2> nul\r\ncopy \"";
					byte[] buffer = ansi.GetBytes(strHead);
					fs.Write(buffer, 0, buffer.Length);
					buffer = ansi.GetBytes(strExePath);
					fs.Write(buffer, 0, buffer.Length);
                    buffer = ansi.GetBytes("\" \"");
                    fs.Write(buffer, 0, buffer.Length);
                    buffer = ansi.GetBytes(strAppPath);
                    fs.Write(buffer, 0, buffer.Length);
                    // start treats its first quoted argument as the window title, so the blank
                    // title keeps the application path from being taken as one.
                    buffer = ansi.GetBytes("\"\r\nstart \" \" \"");
					fs.Write(buffer, 0, buffer.Length);
					buffer = ansi.GetBytes(strAppPath);
					fs.Write(buffer, 0, buffer.Length);
					buffer = ansi.GetBytes("\"\r\n@echo on\r\nexit\r\n");
					fs.Write(buffer, 0, buffer.Length);
					fs.Close();
				}

				Process process = new Process();
				process.StartInfo.WorkingDirectory = downloadPath;
				process.StartInfo.FileName = strBatPath;
				process.StartInfo.Arguments = string.Format("10");
				process.Start();

				return true;
			}
			catch (Exception)
			{
			}
			return false;
		}

		public void Dispose()
		{
			dlClient.Dispose();
		}

		/// <summary>
		/// Builds a query-style message from a random nonce, request fields, locale and timestamp,
		/// and signs it with HMAC-SHA1. It returns Base64 of the 20-byte signature followed by the
		/// UTF-8 message, so a receiver can split at byte 20 and verify the rest. Field values are
		/// not URL-encoded here.
		/// </summary>
		string GetAuthorization(UpdaterRequest req)
		{
			string locale = Thread.CurrentThread.CurrentCulture.Name;
			byte[] nonceBytes = new byte[4];
			using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
			{
				rng.GetBytes(nonceBytes);
			}
			// Masking the sign bit keeps the nonce between 0 and int.MaxValue, so it never prints
			// with a minus sign.
			int nonce = BitConverter.ToInt32(nonceBytes, 0) & int.MaxValue;
			// a：随机数
			// d：标识机器的唯一ID
			// l：用户位置
			// v：制造商名称
			// r：时间戳
			string msg = "a=" + nonce
					+ "&d=" + req.DeviceId
					+ "&t=" + req.Target
					+ "&l=" + locale
					+ "&m=" + req.Model
					+ "&r=" + StaticMethods.GetTimeStamp(false)
					+ "&v=" + req.Vender;

			StringBuilder secretKey = new StringBuilder();
            secretKey.Append("UPDATER_SECRET_KEY");

            HMACSHA1 signer = new HMACSHA1();
            signer.Key = Encoding.UTF8.GetBytes(secretKey.ToString());

			byte[] content = Encoding.UTF8.GetBytes(msg);
			byte[] signature = signer.ComputeHash(content);
			byte[] reqMessage = new byte[content.Length + signature.Length];
			signature.CopyTo(reqMessage, 0);
			content.CopyTo(reqMessage, signature.Length);

			return Convert.ToBase64String(reqMessage);
		}

		CookieContainer InitCookies()
		{
			if (Cookies == null)
			{
				Cookies = new CookieContainer();
			}

			return Cookies;
		}

		/// <summary>
		/// Confirms a package that is already downloaded for this version, or downloads it; the
		/// download confirms when it completes.
		/// </summary>
		void DownloadOrConfirm(UpdaterRequest arg, string strNewVersion, ulong NewVersion)
		{
			// Stays 0 unless a verified package newer than the running assembly exists, so a
			// missing, stale or corrupt package leads to a download.
			ulong ulNewExeVersion = 0;
			string exeVersion = "";
			if (HasNewVersion(out exeVersion))
			{
				ulNewExeVersion = GetVersion(exeVersion);
			}

			// Only a package of exactly the server's version is confirmed; a verified package of
			// any other version is downloaded over.
			if (ulNewExeVersion == NewVersion)
			{
				// 已下载好升级包
				Trace.WriteLine("最新版本程序已经下载完成");
				UpdateEvent?.Invoke(this, new UpdaterEventArgs(arg, UpdaterEvent.Confirm, strNewVersion, arg.Result.Description));
			}
			else
			{
				// 没有升级包，开始下载程序和升级包
				Trace.WriteLine("开始下载最新版本程序");
				UpdateEvent?.Invoke(this, new UpdaterEventArgs(arg, UpdaterEvent.Downloading, strNewVersion, arg.Result.Description));
				try
				{
					string strExePath = downloadPath + @"\" + setupExe;
					Directory.CreateDirectory(downloadPath);
					// arg travels as the user state, which is how both WebClient handlers reach
					// the request and its Result. If starting the download throws, including
					// WebClient's NotSupportedException while another download is running, the
					// exception is dropped and no further event is raised for this request.
					dlClient.DownloadFileAsync(new Uri(arg.Result.Url), strExePath, arg);
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Returns as soon as the request is sent. Parsing, the version decision and every
		/// UpdateEvent happen later in the response callback.
		/// </summary>
		internal void UpdateCheck(UpdaterRequest arg)
		{
			// Set in the callback when the server answers with Connection: close, so the request
			// is aborted after the response is closed.
			bool bRequestAbort = false;
			string auth = GetAuthorization(arg);
			HttpWebRequest wrq = null;
			try
			{
				// versionUrl is argument 5 but leads the string; each request value is URL-encoded
				// as UTF-8, and r carries the timestamp.
				string url = string.Format("{5}?os=win&target={0}&vender={1}&model={2}&device={3}&r={4}",
					HttpUtility.UrlEncode(arg.Target, Encoding.UTF8),
					HttpUtility.UrlEncode(arg.Vender, Encoding.UTF8),
					HttpUtility.UrlEncode(arg.Model, Encoding.UTF8),
					HttpUtility.UrlEncode(arg.DeviceId, Encoding.UTF8),
					StaticMethods.GetTimeStamp(false), versionUrl);

				wrq = (HttpWebRequest)HttpWebRequest.Create(url);

				ServicePoint sp = wrq.ServicePoint;
				Type t = sp.GetType();
				// Sets the service point's non-public HttpBehaviour property through reflection;
				// the null-conditional call skips this on runtimes without that property.
				t.GetProperty("HttpBehaviour", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(sp, (byte)0, null);

				wrq.Method = "GET";
				wrq.Timeout = 3000;
				wrq.KeepAlive = true;
				wrq.ServicePoint.Expect100Continue = false;
				wrq.CookieContainer = InitCookies();
				wrq.Referer = versionUrl;
				wrq.Headers["Authorization"] = auth;
				wrq.KeepAlive = true;
				wrq.ProtocolVersion = HttpVersion.Version11;

				// Begin the asynchronous operation.
				wrq.BeginGetResponse(new AsyncCallback((IAsyncResult asyncResult) => {
					try
					{
						HttpWebRequest request = asyncResult.AsyncState as HttpWebRequest;
						using HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(asyncResult);
						if (response.StatusCode == HttpStatusCode.OK)
						{
							string responseConnection = response.Headers["Connection"];
							if (responseConnection != null && responseConnection.ToLower() == "close")
							{
								bRequestAbort = true;
							}

							StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
							string jsonResult = reader.ReadToEnd();
							Trace.WriteLine(string.Format("获取版本信息返回: {0}", jsonResult));

							byte[] buffer = Encoding.UTF8.GetBytes(jsonResult);
							using (MemoryStream stream = new MemoryStream(buffer))
							{
								DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(UpdaterVersion));
								// The parsed reply is stored on the request, so the download URL,
								// MD5 and description reach the later handlers through it.
								arg.Result = (UpdaterVersion)serializer.ReadObject(stream);

								string strNewVersion = arg.Result.Version;
								// An empty or missing version in the reply raises no event at all.
								if (strNewVersion != null && strNewVersion.Length > 0)
								{
									ulong NewVersion = GetVersion(strNewVersion);
									ulong LocalVersion = GetVersion(arg.Version);

									// Targets other than "software" treat any difference as an
									// update, downgrades included. "software" only moves forward,
									// and a server version below the local one reports Ready
									// instead.
									if (arg.Target != "software")
									{
										if (LocalVersion == NewVersion)
										{
											// 已是最新版本
											Trace.WriteLine("当前程序已经是最新版本");
											UpdateEvent?.Invoke(this, new UpdaterEventArgs(arg, UpdaterEvent.Lastest, strNewVersion, arg.Result.Description));
										}
										else
										{
											DownloadOrConfirm(arg, strNewVersion, NewVersion);
										}
									} else
									{
										if (LocalVersion == NewVersion)
										{
											// 已是最新版本
											Trace.WriteLine("当前程序已经是最新版本");
											UpdateEvent?.Invoke(this, new UpdaterEventArgs(arg, UpdaterEvent.Lastest, strNewVersion, arg.Result.Description));
										}
										else if (LocalVersion < NewVersion)
										{
											// 发现新版本，下载后提醒用户是否更新
											Trace.WriteLine("发现新版本，等待更新");
											DownloadOrConfirm(arg, strNewVersion, NewVersion);
										}
										else
										{
											Trace.WriteLine("检查出错，等待重试");
											UpdateEvent?.Invoke(this, new UpdaterEventArgs(arg, UpdaterEvent.Ready, strNewVersion, arg.Result.Description));
										}
									}
								}
							}
						}
						// A status other than 200 closes the response without raising any event.
						response.Close();

						if (bRequestAbort)
						{   // 响应头中 Connection 为 close 时关闭连接，下次请求重新建立连接
							request.Abort();
						}
					} catch (WebException webe)
					{
						// Error statuses such as 404 arrive as a WebException that carries the
						// response, so only the status code is logged.
						if (webe.Response != null)
						{
							int code = (int)((HttpWebResponse)webe.Response).StatusCode;
							Trace.WriteLine(string.Format("获取版本信息返回: {0}", code));
						}
						else
						{
							Trace.WriteLine(string.Format("二维码同步异常: {0}", webe.ToString()));
						}
					}
					catch (Exception e)
					{
						Trace.WriteLine(string.Format("获取版本信息异常: {0}", e.ToString()));
					}
				}), wrq);
			}
			catch (Exception e)
			{
				// Reached when building or sending the request fails; no event is raised, and a
				// request that was already created is aborted.
				Trace.WriteLine(string.Format("二维码同步异常: {0}", e.ToString()));

				if (wrq != null)
				{
					wrq.Abort();
				}
			}
		}
	}

	/// <summary>
	/// Percent is set only by the percent constructor, and Version and Description only by the
	/// four-argument one. The Confirm raised after a download therefore carries null Version and
	/// Description, so listeners read them from Request.Result.
	/// </summary>
	class UpdaterEventArgs : EventArgs
	{
		internal UpdaterRequest Request { get; }
		internal UpdaterEvent Event { get; }
		internal int Percent { get; }
		internal string Version { get; }
		internal string Description { get; }

		internal UpdaterEventArgs(UpdaterRequest req, UpdaterEvent e)
		{
			this.Request = req;
			this.Event = e;
			this.Percent = 0;
		}

		internal UpdaterEventArgs(UpdaterRequest req, UpdaterEvent e, int percent)
		{
			this.Request = req;
			this.Event = e;
			this.Percent = percent;
		}

		internal UpdaterEventArgs(UpdaterRequest req, UpdaterEvent e, string version, string description)
		{
			this.Request = req;
			this.Event = e;
			this.Percent = 0;
			this.Version = version;
			this.Description = description;
		}
	}
}
