using Xunit;
using ZalroRio;

public class SmokeTests
{
	[Fact]
	public void Serialize()
	{
		Assert.NotNull(typeof(ChatSerialize));
	}
}
