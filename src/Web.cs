/*
 * Browser-like HTTP helpers. SWebAgent keeps one cookie container and the previous URL as referer
 * across requests, and decodes gzip or deflate replies with a fixed text encoding. StringPost
 * builds a url-encoded form body that the agent posts when it is attached. HtmlFormParser pulls
 * the name/value pairs of input elements out of a page's forms with regular expressions.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Collections.Generic;

namespace SolvaVo.Library.Web
{
	// walks from page to page as a browser does
	class SWebAgent
	{
		public SWebAgent(Encoding encoding)
		{
			TheEncoding = encoding;
		}

		/// <summary>
		/// Starts a fresh request and clears ThePostHandler, so a form body must be attached after
		/// this call and before sending, or the request goes out as a GET.
		/// </summary>
		public void GoToNext(string url)
		{
			Req = (HttpWebRequest)WebRequest.Create(url);
			Req.CookieContainer = Cookies;
			if (TheProxy != null)
				Req.Proxy = TheProxy;
			// The referer is the previous URL given here, and null on the first request.
			Req.Referer = LastUrl;
			Req.Headers["Accept-Encoding"] = AcceptEncoding;
			LastUrl = url;
			ThePostHandler = null;
		}

		public string SendRequestAndReadAllHtml()
		{
			if (ThePostHandler != null)
			{
				// The body is encoded as ASCII, so values added with encoding turned off must
				// already be ASCII; other characters would become '?'.
				byte[] data = Encoding.ASCII.GetBytes(ThePostHandler.ToString());
				Req.Method = "POST";
				Req.ContentType = "application/x-www-form-urlencoded";
				using (Stream request = Req.GetRequestStream())
					request.Write(data, 0, data.Length);
			}
			using (HttpWebResponse response = (HttpWebResponse)Req.GetResponse())
			{
				Stream stream = response.GetResponseStream();
				// The header value is compared exactly, so only the lowercase names offered in
				// AcceptEncoding are unpacked, and anything else is read as it is.
				if (response.ContentEncoding == "gzip")
					stream = new GZipStream(stream, CompressionMode.Decompress);
				else if (response.ContentEncoding == "deflate")
					stream = new ZLibStream(stream, CompressionMode.Decompress);
				using (StreamReader reader = new StreamReader(stream, TheEncoding))
					return reader.ReadToEnd();
			}
		}

		public HttpWebRequest Req;
		public WebProxy TheProxy;
		public StringPost ThePostHandler;
		public string AcceptEncoding = "gzip, deflate";
		CookieContainer Cookies = new CookieContainer();
		Encoding TheEncoding;
		string LastUrl;
	}

	// a form's items, url-encoded in order
	class StringPost
	{
		public StringPost(Encoding encoding)
		{
			TheEncoding = encoding;
		}

		public void AddItem(string name)
		{
			AddItem(name, "");
		}
		public void AddItem(string name, int value)
		{
			AddItem(name, value.ToString());
		}
		public void AddItem(string name, string value)
		{
			AddItem(name, value, true);
		}
		/// <summary>
		/// When encode is false the value is appended as given, so it must already be url-encoded;
		/// the name is always encoded.
		/// </summary>
		public void AddItem(string name, string value, bool encode)
		{
			// Items are joined with '&' in the order added, and duplicate names are kept.
			if (Items.Length > 0)
				Items.Append('&');
			Items.Append(HttpUtility.UrlEncode(name, TheEncoding)).Append('=').Append(encode ? HttpUtility.UrlEncode(value, TheEncoding) : value);
		}
		public void AddItemRange(List<KeyValuePair<string, string>> items)
		{
			foreach (KeyValuePair<string, string> item in items)
				AddItem(item.Key, item.Value);
		}
		public void Clear()
		{
			Items.Clear();
		}
		public override string ToString()
		{
			return Items.ToString();
		}

		StringBuilder Items = new StringBuilder();
		Encoding TheEncoding;
	}

	// reads the forms of a page and their input elements
	class HtmlFormParser
	{
		public class Form
		{
			public List<KeyValuePair<string, string>> InputElements = new List<KeyValuePair<string, string>>();
		}

		public bool TolerateStupidity;
		List<Form> Forms = new List<Form>();

		public Form this[int index]
		{
			get { return Forms[index]; }
		}

		public void Parse(ref string html)
		{
			// stupid markup: forms never closed, values without quotes
			string end = TolerateStupidity ? "(</form>|(?=<form)|$)" : "</form>";
			// In tolerant mode a form also ends at the next <form or at the end of the text, and a
			// value may be unquoted, running up to whitespace, a quote or '>'.
			string value = TolerateStupidity ? "|([^\\s\"'>]*)" : "";
			// Each parse replaces the forms of the previous one, and the indexer counts them in
			// page order.
			Forms.Clear();
			foreach (Match form in Regex.Matches(html, "<form.*?" + end, RegexOptions.Singleline | RegexOptions.IgnoreCase))
			{
				Form parsed = new Form();
				foreach (Match input in Regex.Matches(form.Value, "<input\\s[^>]*>", RegexOptions.IgnoreCase))
				{
					string[] pair = new string[2];
					// Only one of groups 2, 3 and 4 matches for each attribute, so joining them
					// gives the value; a later name or value attribute overwrites an earlier one.
					foreach (Match attribute in Regex.Matches(input.Value, "\\s(name|value)\\s*=\\s*(?:\"([^\"]*)\"|'([^']*)'" + value + ")", RegexOptions.IgnoreCase))
						pair[attribute.Groups[1].Value.ToLower() == "name" ? 0 : 1] = HttpUtility.HtmlDecode(attribute.Groups[2].Value + attribute.Groups[3].Value + attribute.Groups[4].Value);
					// Inputs without a name are dropped, and a missing value becomes the empty
					// string.
					if (pair[0] != null)
						parsed.InputElements.Add(new KeyValuePair<string, string>(pair[0], pair[1] ?? ""));
				}
				Forms.Add(parsed);
			}
		}
	}
}
