using System;
using System.Net;
using System.Text;
using System.Web;
using System.Collections.Generic;
using System.Globalization;
using SolvaVo.Library.Web;

namespace SolvaVo.App.FreeSMS
{
	class LGTelecom : ISMSProvider
	{
		// constructor
		public LGTelecom()
		{
			// .NET otherwise sends "Expect: 100-continue" on POSTs and waits for the server's
			// reply before sending the body. This setting is process-wide and affects every
			// ServicePoint.
			System.Net.ServicePointManager.Expect100Continue = false;
			// The same encoding encodes posted fields, decodes pages and, at the msglen field,
			// counts message bytes.
			TheKoreanEncoding = Encoding.GetEncoding ("EUC-KR");
			TheWebAgent = new SWebAgent(TheKoreanEncoding);
		}

		// dialogs
		public void ShowAboutDialog() {
		}
		public void ShowSettingsDialog() {
		}

		// interface properties
		public WebProxy TheProxy
		{
			get { return TheWebAgent.TheProxy; }
			set { TheWebAgent.TheProxy = value; }
		}
		public int BytesPerPage
		{
			get
			{
				return 80;
			}
		}
		public bool SupportsHistory
		{
			get
			{
				return true;
			}
		}
		public bool SupportsAddressBook
		{
			get
			{
				return false;
			}
		}
		public string Name
		{
			get
			{
				return "LG 텔레콤";
			}
		}
		public Contact[] GetAddressBook()
		{
			return null;
		}
		public SentHistory[] GetHistories()
		{
			CultureInfo cultureKoreaS = new CultureInfo("ko-KR");

			TheWebAgent.GoToNext(String.Format("http://cworld.ez-i.co.kr/mylgt2007/jsp/mp/mylgt_sendlist.asp?UI={0}&MUI={1}",
				HttpUtility.UrlEncode(UI),
				HttpUtility.UrlEncode(MUI)));
			string html = TheWebAgent.SendRequestAndReadAllHtml();

			// parse into a list
			int startPos = 0, delimPos = 0;
			List<SentHistory> histories = new List<SentHistory>();
			while (true)
			{
				// Rows are read by position. The first "t2000" cell is the ID, the third is the
				// recipient and the fifth is the sent date. The message is the link text after the
				// next "return false">. delimPos carries over, so each pass starts after the
				// previous row's message.
				startPos = html.IndexOf("\"t2000\">", delimPos);
				if (startPos == -1) break;
				startPos += "\"t2000\">".Length;
				delimPos = html.IndexOf("<", startPos);

				string id = html.Substring(startPos, delimPos - startPos);	// I hope this serves as id
				// An empty first cell ends parsing, as does a missing marker.
				if (id.Length == 0)
					break;

				startPos = html.IndexOf("\"t2000\">", delimPos);	// skip the first one				
				startPos += "\"t2000\">".Length;
				startPos = html.IndexOf("\"t2000\">", startPos);	// skip the second one
				startPos += "\"t2000\">".Length;

				delimPos = html.IndexOf("<", startPos);
				string recipient = html.Substring(startPos, delimPos - startPos);
				startPos = html.IndexOf("\"t2000\">", delimPos);	// textbox
				startPos += "\"t2000\">".Length;
				startPos = html.IndexOf("\"t2000\">", startPos);	// date
				startPos += "\"t2000\">".Length;
				delimPos = html.IndexOf("<", startPos);
				string sent = html.Substring(startPos, delimPos - startPos);

				startPos = html.IndexOf("return false\">", delimPos);	// skip two
				startPos += "return false\">".Length;
				delimPos = html.IndexOf("<", startPos);
				string message = html.Substring(startPos, delimPos - startPos);

				// Every parsed entry gets the same fixed status. The date is parsed with ko-KR
				// conventions, and text that cannot be parsed throws FormatException.
				histories.Add(new SentHistory
				{
					ID = id,
					Message = HttpUtility.HtmlDecode(message),
					Recipients = new string[] { recipient },
					Sent = DateTime.Parse(sent, cultureKoreaS),
					Status = "성공"	// always
				});
			}

			return histories.ToArray();
		}

		// invoke this separately
		public void Login(string id, string password)
		{
			StringPost post = new StringPost(TheKoreanEncoding);

			// accept cookies
			TheWebAgent.GoToNext("https://www.lgtelecom.com/inc/login_enc.jsp");
			TheWebAgent.Req.Timeout = 3000;
			post.AddItem("login_id", id);
			post.AddItem("login_pw", password);
			TheWebAgent.ThePostHandler = post;
			string html = TheWebAgent.SendRequestAndReadAllHtml();

			// parse points to pass
			int startPos = 0, delimPos = 0;
			HtmlFormParser parser = new HtmlFormParser();
			parser.TolerateStupidity = true;
			parser.Parse(ref html);

			TheWebAgent.GoToNext("https://www.lgtelecom.com/siteminderagent/forms/lgtlogin.fcc");

			TheWebAgent.Req.Timeout = 3000;
			post.Clear();
			// The inputs of the first form in the previous response are posted back unchanged.
			post.AddItemRange(parser[0].InputElements);
			TheWebAgent.ThePostHandler = post;
			html = TheWebAgent.SendRequestAndReadAllHtml();

			// unlock a new piece of cookie and fetch information needed for login
			TheWebAgent.AcceptEncoding = "ko";		// special For LG: do not include zip
			TheWebAgent.GoToNext("http://www.lgtelecom.com/SmsLoginCmd.lgtservice");
			html = TheWebAgent.SendRequestAndReadAllHtml();

			startPos = html.IndexOf("TOKEN_REQUEST\" \tvalue=\"");
			if (startPos == -1)
				throw new LoginException();
			startPos += "TOKEN_REQUEST\" \tvalue=\"".Length;
			delimPos = html.IndexOf("\"", startPos);
			string token = html.Substring(startPos, delimPos - startPos);
			// A missing or shorter-than-five-character token is treated as a failed login.
			if (token.Length < 5)
			{
				throw new LoginException();
			}

			startPos = html.IndexOf("class=\"name\"><strong>", delimPos);
			startPos += "class=\"name\"><strong>".Length;
			// The user name is the text between the strong tag and the first "님" after it.
			delimPos = html.IndexOf("님", startPos);
			UserName = html.Substring(startPos, delimPos - startPos);

			TheWebAgent.GoToNext("http://www.lgtelecom.com/jsp/mp/smsLogin.jsp");

			post.Clear();
			post.AddItem("TOKEN_REQUEST", token);
			TheWebAgent.ThePostHandler = post;
			html = TheWebAgent.SendRequestAndReadAllHtml();
			
			// LG has a bug that still lets you log in when you don't grab the
			// magic data provided by siteminder... Thus, we have to grab and
			// tunnel them on our own
			delimPos = 0;
			post.Clear();
			while (true)
			{
				// Every matching value is posted under the same key "data", repeated in page
				// order.
				startPos = html.IndexOf("data\" value=\"", delimPos);
				if (startPos == -1) break;
				startPos += "data\" value=\"".Length;
				delimPos = html.IndexOf("\"", startPos);
				post.AddItem("data", html.Substring(startPos, delimPos - startPos));
			}

			// generate another page
			TheWebAgent.GoToNext("http://lgtel.ez-i.co.kr/jsp/mp/smsPass.jsp");
			TheWebAgent.ThePostHandler = post;
			html = TheWebAgent.SendRequestAndReadAllHtml();

			// finally...
			TheWebAgent.GoToNext("http://cworld.ez-i.co.kr/mylgt2007/web2phone.asp");
			html = TheWebAgent.SendRequestAndReadAllHtml();

			// The UI pattern also matches the tail of the MUI pattern, so this relies on the UI
			// field appearing before the MUI field in the page.
			startPos = html.IndexOf("UI\" type=\"hidden\" value=\"");
			startPos += "UI\" type=\"hidden\" value=\"".Length;
			delimPos = html.IndexOf("\"", startPos);
			UI = html.Substring(startPos, delimPos - startPos);

			// The search starts after the UI value, so MUI is the first match that follows it.
			startPos = html.IndexOf("MUI\" type=\"hidden\" value=\"", delimPos);
			startPos += "MUI\" type=\"hidden\" value=\"".Length;
			delimPos = html.IndexOf("\"", startPos);
			MUI = html.Substring(startPos, delimPos - startPos);
			
			// cache the ID/password so we can login automatically later (see Send())
			ID = id; Password = password; LastLogin = DateTime.Now;
		}
		public AccountStatistics GetStatus()
		{
			TheWebAgent.GoToNext("http://cworld.ez-i.co.kr/mylgt2007/web2phone.asp");

			int startPos = 0, delimPos = 0;
			string html = TheWebAgent.SendRequestAndReadAllHtml();

			// A missing label is reported as LoginException, the same as a lost session.
			startPos = html.IndexOf("<strong>남은건수</strong> <strong><span class=\"accent\">");
			if (startPos == -1)
				throw new LoginException();
			startPos += "<strong>남은건수</strong> <strong><span class=\"accent\">".Length;
			delimPos = html.IndexOf("<", startPos);
			string availableString = html.Substring(startPos, delimPos - startPos);

			startPos = html.IndexOf("<strong>전송건수</strong> <strong><span class=\"accent\">");
			if (startPos == -1)
				throw new LoginException();
			startPos += "<strong>전송건수</strong> <strong><span class=\"accent\">".Length;
			delimPos = html.IndexOf("<", startPos);
			string usedString = html.Substring(startPos, delimPos - startPos);

			// LG gives a very strange response when no SMSs have been sent...
			// Garbage collection is not performed perfectly about my account
			// (every 2 weeks) and does not report in the meantime. Thus, I get
			// invalid readings. Fix it for now.
			int limit = 0, used = 0;
			if (availableString.Length == 0)
			{
				limit = 50;	// current limitation
			}
			else
			{
				limit = int.Parse(availableString);
			}

			if (usedString.Length == 0)
			{
				used = 0;
			}
			else
			{
				used = int.Parse(usedString);
			}

			// Max is remaining plus used, e.g. 30 remaining and 20 used gives Max 50. An empty
			// remaining count falls back to 50.
			return new AccountStatistics
			{
				ServerType = AccountStatisticsType.Monthly,
				UserName = UserName,
				Used = used,
				Max = limit + used
			};
		}
		public void Send(SMS package)
		{
			// Before the first Login, LastLogin is DateTime.MinValue and ID and Password are
			// empty, so this branch always runs and logs in with empty credentials. After that, a
			// new Login happens once more than ten minutes have passed since the last one.
			if (DateTime.Now - LastLogin > new TimeSpan(0, 10, 0))
			{
				// maybe silly, but whatever
				Login(ID, Password);	// again
			}

			string pageUrl, html;
			int startPos = 0, delimPos = 0;
			StringPost post;
			
			// max chars of LGT for our appl = 80. (127 in real world)
			foreach (string x in package.Pages)
			{

				// the way LG split the pages
				pageUrl = "http://cworld.ez-i.co.kr/mylgt2007/jsp/mp/auth_check.asp?msgnum=1&ctnnum=1&message=YouLGDevelopersAreSuckers&rphone=," + package.Recipients[0].Replace("-", "") + "&UI=" + HttpUtility.UrlEncode(UI) + "&MUI=" + HttpUtility.UrlEncode(MUI);
				// Only the first recipient is used, with dashes removed for the URL but kept in
				// the posted fields. The request is repeated once per page.
				TheWebAgent.GoToNext(pageUrl);
				html = TheWebAgent.SendRequestAndReadAllHtml();

				// get more invaluable data
				startPos = 0; delimPos = 0;
				// UI2 and MUI2 come from this response and are posted with the message, while the
				// URLs keep the values from Login.
				startPos = html.IndexOf("opener.phone.UI.value = '") + "opener.phone.UI.value = '".Length;
				delimPos = html.IndexOf("'", startPos);
				string UI2 = html.Substring(startPos, delimPos - startPos);

				startPos = html.IndexOf("opener.phone.MUI.value = '", delimPos) + "opener.phone.MUI.value = '".Length;
				delimPos = html.IndexOf("'", startPos);
				string MUI2 = html.Substring(startPos, delimPos - startPos);

				// now here is where it gets out of hands... LG planned so silly
				// to share their customer with KTF's PCS service
				TheWebAgent.GoToNext("http://cworld.ez-i.co.kr/mylgt2007/jsp/mp/SmsSendProc.asp");
				// A fresh StringPost per page keeps fields from one page out of the next.
				post = new StringPost(TheKoreanEncoding);
				post.AddItem("sendcheck", "Y");
				post.AddItem("catecode");
				post.AddItem("gubun", "W");		// magical ID value
				post.AddItem("msgid");
				post.AddItem("sendday");
				post.AddItem("sendhour");
				post.AddItem("sendmin");
				post.AddItem("phonecount", 1);	// number of recipients registered
				post.AddItem("msgcnt", 1);		// split page number
				post.AddItem("price", 20);		// score per page
				post.AddItem("returnURL", "http%3A%2F%2Fcworld.ez-i.co.kr%2Fmylgt2007%2Fjsp%2Fmp%2Fsms_phone.asp%3Frn%3Dwz37", false);
				post.AddItem("namezmoney", 0);	// available points
				post.AddItem("UI", UI2);
				post.AddItem("MUI", MUI2);
				post.AddItem("message", x);
				// This is the EUC-KR byte count, e.g. 1 byte per ASCII character and 2 per Hangul
				// syllable.
				post.AddItem("msglen", TheKoreanEncoding.GetByteCount(x));	// number of bytes
				post.AddItem("aliasphone", package.MyNumber);			// my phone number
				post.AddItem("asRphone", package.Recipients[0]);		// recipient number
				post.AddItem("multiRphone", package.Recipients[0]);		// recipient
				// the current time
				post.AddItem("m_hour", DateTime.Now.Hour);
				post.AddItem("m_min", DateTime.Now.Minute);

				TheWebAgent.ThePostHandler = post;
				pageUrl = "http://cworld.ez-i.co.kr/mylgt2007/jsp/mp/Sms_phone.asp?UI=" + HttpUtility.UrlEncode(UI) + "&MUI=" + HttpUtility.UrlEncode(MUI);
				TheWebAgent.Req.Referer = pageUrl;	// prevent a logout issue
				html = TheWebAgent.SendRequestAndReadAllHtml();
			}

		}

		SWebAgent TheWebAgent;
		Encoding TheKoreanEncoding;
		string UserName;
		string UI, MUI;	// necessary for another request
		DateTime LastLogin;
		string ID = String.Empty, Password = String.Empty;
	}

}
