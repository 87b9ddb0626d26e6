// a stand-in for the LG Telecom and ez-i web sites, which can't be reached from here: an http proxy
// on 127.0.0.1 that serves their pages itself, for the one account of its arguments
// usage: Stubs <port> <id> <password> <name>
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace SolvaVo.App.FreeSMS.Stubs
{
	public class Sites
	{
		public static X509Certificate2 Certificate;
		static string[] Account;
		static Encoding Korean;
		static Dictionary<string, string> Issued = new Dictionary<string, string>();	// what was handed out, and as what
		static List<string> Sent = new List<string>();

		public static void Main(string[] args)
		{
			Start(args);
			Thread.Sleep(Timeout.Infinite);
		}

		public static TcpListener Start(string[] args)
		{
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
			Korean = Encoding.GetEncoding("EUC-KR");
			Account = args;
			CertificateRequest request = new CertificateRequest("CN=www.lgtelecom.com", ECDsa.Create(), HashAlgorithmName.SHA256);
			SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
			names.AddDnsName("www.lgtelecom.com");
			request.CertificateExtensions.Add(names.Build());
			Certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
			File.WriteAllText("lgtelecom.pem", Certificate.ExportCertificatePem());
			TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
			listener.Start();
			Accept(listener);
			return listener;
		}

		static async void Accept(TcpListener listener)
		{
			while (true)
			{
				TcpClient client = await listener.AcceptTcpClientAsync();
				_ = Task.Run(() => Serve(client));
			}
		}

		static void Serve(TcpClient client)
		{
			using (client)
			{
				Stream stream = client.GetStream();
				StreamReader reader;
				string[] line;
				Dictionary<string, string> headers;
				while (true)
				{
					reader = new StreamReader(stream, Encoding.Latin1);
					line = reader.ReadLine().Split(' ');
					headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
					for (string header; (header = reader.ReadLine()) != "";)
						headers[header.Substring(0, header.IndexOf(':'))] = header.Substring(header.IndexOf(':') + 1).Trim();
					if (line[0] != "CONNECT")
						break;
					// the https page: tls in the tunnel
					stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
					SslStream tunnel = new SslStream(stream);
					tunnel.AuthenticateAsServer(Certificate);
					stream = tunnel;
				}
				char[] body = new char[int.Parse(headers.GetValueOrDefault("Content-Length", "0"))];
				reader.ReadBlock(body);
				Uri url = new Uri(new Uri("https://www.lgtelecom.com/"), line[1]);
				NameValueCollection form = HttpUtility.ParseQueryString(url.Query + "&" + new string(body), Korean);
				string cookies = headers.GetValueOrDefault("Cookie", ""), cookie = null, html;
				lock (Issued)
					html = Page((url.Scheme == "https" ? "https://" : "") + url.Host + url.AbsolutePath, form, name => Has(name, Regex.Match(cookies, name + "=(\\w+)").Groups[1].Value), ref cookie);

				byte[] content = Korean.GetBytes(html ?? "");
				bool zip = headers.GetValueOrDefault("Accept-Encoding", "").Contains("gzip");
				if (zip)
				{
					MemoryStream zipped = new MemoryStream();
					using (GZipStream gzip = new GZipStream(zipped, CompressionMode.Compress))
						gzip.Write(content);
					content = zipped.ToArray();
				}
				stream.Write(Encoding.ASCII.GetBytes((html == null ? "HTTP/1.1 403 Forbidden" : "HTTP/1.1 200 OK")
					+ "\r\nContent-Type: text/html; charset=euc-kr\r\nConnection: close\r\nContent-Length: " + content.Length
					+ (zip ? "\r\nContent-Encoding: gzip" : "") + (cookie == null ? "" : "\r\nSet-Cookie: " + cookie) + "\r\n\r\n"));
				stream.Write(content);
			}
		}

		// the page at url, or null where it refuses; the login pages take https only
		static string Page(string url, NameValueCollection form, Func<string, bool> kept, ref string cookie)
		{
			switch (url)
			{
				case "https://www.lgtelecom.com/inc/login_enc.jsp":
					string login = Issue(form["login_id"] == Account[1] && form["login_pw"] == Account[2] ? "SMENC" : "wrong");
					return "<form action=/siteminderagent/forms/lgtlogin.fcc><input type=hidden name=SMENC value=" + login + ">";
				case "https://www.lgtelecom.com/siteminderagent/forms/lgtlogin.fcc":
					if (Has("SMENC", form["SMENC"]))
						cookie = "SMSESSION=" + Issue("SMSESSION") + "; domain=.lgtelecom.com; path=/";
					return "";
				case "www.lgtelecom.com/SmsLoginCmd.lgtservice":
					if (!kept("SMSESSION"))
						return "<form action=\"/inc/login_enc.jsp\">";
					return "<input type=\"hidden\" name=\"TOKEN_REQUEST\" \tvalue=\"" + Issue("TOKEN_REQUEST") + "\"><p class=\"name\"><strong>" + Account[3] + "님</strong>";
				case "www.lgtelecom.com/jsp/mp/smsLogin.jsp":
					if (!kept("SMSESSION") || !Has("TOKEN_REQUEST", form["TOKEN_REQUEST"]))
						return null;
					return "<input type=\"hidden\" name=\"data\" value=\"" + Issue("data") + "\"><input type=\"hidden\" name=\"data\" value=\"" + Issue("data") + "\">";
				case "lgtel.ez-i.co.kr/jsp/mp/smsPass.jsp":
					string[] data = form.GetValues("data");
					if (data == null || data.Length != 2 || !Has("data", data[0]) || !Has("data", data[1]))
						return null;
					cookie = "EZI=" + Issue("EZI") + "; domain=.ez-i.co.kr; path=/";
					return "";
			}
			if (!kept("EZI"))
				return null;
			switch (url)
			{
				case "cworld.ez-i.co.kr/mylgt2007/web2phone.asp":
					return "<input name=\"UI\" type=\"hidden\" value=\"" + Issue("UI") + "\"><input name=\"MUI\" type=\"hidden\" value=\"" + Issue("MUI")
						+ "\"><strong>남은건수</strong> <strong><span class=\"accent\">" + (50 - Sent.Count) + "</span></strong><strong>전송건수</strong> <strong><span class=\"accent\">" + Sent.Count + "</span></strong>";
				case "cworld.ez-i.co.kr/mylgt2007/jsp/mp/auth_check.asp":
					if (!Has("UI", form["UI"]) || !Has("MUI", form["MUI"]))
						return null;
					return "<script>opener.phone.UI.value = '" + Issue("UI2") + "';opener.phone.MUI.value = '" + Issue("MUI2") + "';</script>";
				case "cworld.ez-i.co.kr/mylgt2007/jsp/mp/SmsSendProc.asp":
					if (!Has("UI2", form["UI"]) || !Has("MUI2", form["MUI"]) || Sent.Count >= 50)
						return null;
					Sent.Add(String.Format("<td class=\"t2000\">{0}<td class=\"t2000\">{1}<td class=\"t2000\">{2}<td class=\"t2000\"><td class=\"t2000\">{3:yyyy-MM-dd HH:mm:ss}<a onclick=\"return false\">{4}</a>\n",
						Sent.Count + 1, form["aliasphone"], form["asRphone"], DateTime.Now, HttpUtility.HtmlEncode(form["message"])));
					return "";
				case "cworld.ez-i.co.kr/mylgt2007/jsp/mp/mylgt_sendlist.asp":
					if (!Has("UI", form["UI"]) || !Has("MUI", form["MUI"]))
						return null;
					return String.Join("", Sent);
			}
			return null;
		}

		static string Issue(string what)
		{
			string token = Guid.NewGuid().ToString("N");
			Issued[token] = what;
			return token;
		}

		static bool Has(string what, string token)
		{
			return Issued.GetValueOrDefault(token ?? "") == what;
		}
	}
}
