/*
 * xUnit tests that run Program.Main end to end against the Sites stub, with console output
 * captured and the exit code checked. The static constructor starts the stub for one account,
 * points http_proxy at it and trusts only its certificate. The stub's sent list is shared by all
 * tests, so the send test compares against a count read beforehand.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using SolvaVo.App.FreeSMS;
using SolvaVo.App.FreeSMS.Stubs;
using Xunit;

public class JobTests
{
	static JobTests()
	{
		// Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
		TcpListener sites = Sites.Start(new string[] { "0", "me", "secret", "홍길동" });
		Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + ((IPEndPoint)sites.LocalEndpoint).Port);
		ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => Sites.Certificate.Equals(certificate);
	}

	static string Run(int code, params string[] args)
	{
		StringWriter output = new StringWriter();
		Console.SetOut(output);
		Assert.Equal(code, Program.Main(args));
		return output.ToString();
	}

	static int Used()
	{
		// Takes the second space-separated word of "name: used of max ...", which is the sent
		// count.
		return int.Parse(Run(0, "me", "secret", "status").Split(' ')[1]);
	}

	[Fact]
	public void LoginFailsWithWrongPasswordAndUsageWithTooFewArguments()
	{
		Assert.Equal("login failed", Run(1, "me", "wrong", "status").Trim());
		Assert.StartsWith("usage:", Run(1, "me", "secret", "send", "010-1111-2222", "010-3333-4444"));
	}

	[Fact]
	public void Status()
	{
		Assert.Matches("^홍길동: \\d+ of 50 sent this month", Run(0, "me", "secret", "status"));
	}

	[Fact]
	public void SendTwoPages()
	{
		int used = Used();
		string message = "두 쪽에 걸친 문자입니다. 팔십 바이트를 넘으면 둘로 나뉘어 한 쪽씩 보내집니다. end";
		Assert.Equal("sent 2 pages", Run(0, "me", "secret", "send", "010-1111-2222", "010-3333-4444", message).Trim());
		Assert.Equal(used + 2, Used());
		string history = Run(0, "me", "secret", "history");
		string[] pages = Program.CutIntoPages(message, 80);
		// Each page of the message is expected as its own history line, ending in a newline.
		Assert.Contains("\t010-3333-4444\t성공\t" + pages[0] + "\n", history);
		Assert.Contains("\t010-3333-4444\t성공\t" + pages[1] + "\n", history);
	}

	[Fact]
	public void History()
	{
		Run(0, "me", "secret", "send", "010-1111-2222", "010-5555-6666", "history & test");
		string line = Array.Find(Run(0, "me", "secret", "history").Split('\n'), item => item.EndsWith("\thistory & test"));
		string[] fields = line.Split('\t');
		Assert.Equal(new string[] { "010-5555-6666", "성공" }, fields[2..4]);
		Assert.Equal(DateTime.Today, DateTime.Parse(fields[1]).Date);
	}

	[Fact]
	public void CutIntoPages()
	{
		// a korean letter is two bytes and never cut in half
		Assert.Equal(new string[] { new string('a', 79), "가나" }, Program.CutIntoPages(new string('a', 79) + "가나", 80));
		// 41 two-byte letters make 82 bytes, so 40 fill the 80-byte page exactly and the 41st
		// starts a second page.
		Assert.Equal(new string[] { new string('가', 40), "가" }, Program.CutIntoPages(new string('가', 41), 80));
	}
}
