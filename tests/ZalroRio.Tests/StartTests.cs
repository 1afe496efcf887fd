/*
 * Tests the in-process portal started through InProcess. A config value written through ChatApi
 * survives ResetInfo. Disposing a second AppPortal with the same name still stores a message sent
 * just before the dispose, which is then read back through the shared portal's DataManager.
 */
using System;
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

	[Fact]
	public void StopWritesTheLastMessageBeforeClosingTheProvider()
	{
		string place = ChatJobTests.NewLobby(), text = "last words " + Guid.NewGuid().ToString("N");
		AppPortal portal = new AppPortal(InProcess.Portal.Name);
		ChatClient ann = new ChatClient("stop-ann");
		ann.Portal = portal;
		Assert.Equal("READY", ann.Connect(place));
		ann.Sync(ChatClient.Msg("USER_MESSAGE", text, null, null, null, "0"));
		portal.Dispose();
		// The DataManager is used under the portal lock, as Data in SupportAgentTests also does.
		lock (InProcess.Portal)
		{
			Assert.Contains(InProcess.Portal.DataManager.LoadChannelHistoryMessages(place, 10, DateTime.Now.AddDays(-1)), m => m.Text == text);
		}
	}
}
