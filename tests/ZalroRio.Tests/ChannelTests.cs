using System.Collections;
using Xunit;
using ZalroRio;

public class ChannelTests
{
	[Fact]
	public void MessageInAChannelReachesTheOtherUser()
	{
		ChatClient ann = new ChatClient("chan-ann", true);
		ChatClient ben = new ChatClient("chan-ben", true);
		Assert.Equal("READY", ann.Connect("GlobalChannel"));
		Assert.Equal("READY", ben.Connect("GlobalChannel"));
		ann.Sync();
		ben.Sync(ChatClient.Msg("USER_MESSAGE", "hello ben", null, null, null, "0"));
		ArrayList got = ChatClient.Find(ann.Sync(), "USER_MESSAGE");
		Assert.Single(got);
		Assert.Equal("hello ben", ((string[])got[0])[3]);
		Assert.Equal("READY", ann.Disconnect());
		Assert.Equal("READY", ben.Disconnect());
	}
}
