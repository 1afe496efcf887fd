using Xunit;
using ZalroRio;

public class StartTests
{
	[Fact]
	public void PortalLoadsItsSettingsAndConfigRoundTrips()
	{
		ChatPortal portal = InProcess.Portal;
		Assert.IsType<AppPortal>(portal);
		ChatApi.SetConfig("TestSetting", "value-1");
		portal.ResetInfo();
		Assert.Equal("value-1", ChatApi.GetConfig("TestSetting"));
	}
}
