using SolvaVo.App.FreeSMS;
using Xunit;

public class JobTests
{
	[Fact]
	public void CutIntoPages()
	{
		// a korean letter is two bytes and never cut in half
		Assert.Equal(new string[] { new string('a', 79), "가나" }, Program.CutIntoPages(new string('a', 79) + "가나", 80));
		Assert.Equal(new string[] { new string('가', 40), "가" }, Program.CutIntoPages(new string('가', 41), 80));
	}
}
