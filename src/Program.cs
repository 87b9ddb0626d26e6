/*
 * Command-line entry point that checks the arguments and logs in through an LGTelecom provider,
 * routed through the http_proxy environment variable when it is set. It then prints monthly usage
 * or sent history, or cuts a message into pages and sends it. Exit code 1 means bad usage or a
 * failed login.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace SolvaVo.App.FreeSMS
{
	public class Program
	{
		static Program()
		{
			// .net has no EUC-KR without it
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
		}

		public static int Main(string[] args)
		{
			// Because && binds tighter than ||, the length check applies only to send, which needs
			// at least six arguments so that the message has a word.
			if (args.Length < 3 || !(args[2] == "status" || args[2] == "history" || args[2] == "send" && args.Length > 5))
			{
				Console.WriteLine("usage: FreeSMS <id> <password> status | history | send <my number> <recipient> <message>");
				return 1;
			}
			ISMSProvider provider = new LGTelecom();
			string proxy = Environment.GetEnvironmentVariable("http_proxy");
			if (!String.IsNullOrEmpty(proxy))
				provider.TheProxy = new WebProxy(proxy);
			try
			{
				provider.Login(args[0], args[1]);
			}
			catch (LoginException)
			{
				Console.WriteLine("login failed");
				return 1;
			}

			if (args[2] == "status")
			{
				AccountStatistics status = provider.GetStatus();
				Console.WriteLine("{0}: {1} of {2} sent this month", status.UserName, status.Used, status.Max);
			}
			else if (args[2] == "history")
			{
				foreach (SentHistory history in provider.GetHistories())
					Console.WriteLine("{0}\t{1}\t{2}\t{3}\t{4}", history.ID, history.Sent, history.Recipients[0], history.Status, history.Message);
			}
			else
			{
				SMS sms = new SMS { MyNumber = args[3], Recipients = new string[] { args[4] } };
				// Every argument from the sixth on is joined with single spaces, so an unquoted
				// message keeps its words.
				sms.Pages = CutIntoPages(String.Join(" ", args, 5, args.Length - 5), provider.BytesPerPage);
				provider.Send(sms);
				Console.WriteLine("sent {0} pages", sms.Pages.Length);
			}
			return 0;
		}

		// pages of at most bytesPerPage bytes in EUC-KR, a letter never cut in half
		internal static string[] CutIntoPages(string message, int bytesPerPage)
		{
			Encoding korean = Encoding.GetEncoding("EUC-KR");
			List<string> pages = new List<string>();
			string page = "";
			foreach (char letter in message)
			{
				// A page is closed before the letter that would push it over the limit: with 80
				// bytes, 79 ASCII letters plus a two-byte Korean letter make 81, so the Korean
				// letter starts the next page.
				if (korean.GetByteCount(page + letter) > bytesPerPage)
				{
					pages.Add(page);
					page = "";
				}
				page += letter;
			}
			if (page.Length > 0)
				pages.Add(page);
			return pages.ToArray();
		}
	}
}
