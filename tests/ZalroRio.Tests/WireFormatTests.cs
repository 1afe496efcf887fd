/*
 * Tests check that chat messages and property text survive a round trip through their text form.
 * Messages go through ChatUtility's join and split. User and portal properties are copied as text
 * into fresh objects and read back.
 */
using System.Collections.Specialized;
using Xunit;
using ZalroRio;

public class WireFormatTests
{
	/// <summary>
	/// Holds the separator-like characters colon, semicolon, equals and percent, plus an
	/// escape-like "%41". Encoding must keep these literal rather than decode them.
	/// </summary>
	const string Nasty = "a:b;c=d%41%";

	[Fact]
	public void MessageRoundTripKeepsNullsEmptiesAndSeparators()
	{
		NameValueCollection nvc = new NameValueCollection();
		nvc.Add("Emotion", Nasty);
		nvc.Add("k:;=%", "");
		// Null and empty arguments sit side by side, so the split must keep them distinct.
		string[] args = { null, "", Nasty, "%", "plain 文字", ":" };

		string msgid;
		NameValueCollection outnvc;
		string[] outargs;
		ChatUtility.SplitMsg(ChatUtility.JoinToMsg("USER_MESSAGE", nvc, args), out msgid, out outnvc, out outargs);

		Assert.Equal("USER_MESSAGE", msgid);
		Assert.Equal(args, outargs);
		Assert.Equal(2, outnvc.Count);
		Assert.Equal(Nasty, outnvc["Emotion"]);
		Assert.Equal("", outnvc["k:;=%"]);
	}

	[Fact]
	public void MessageWithoutPropertiesOrArguments()
	{
		string msgid;
		NameValueCollection nvc;
		string[] args;
		ChatUtility.SplitMsg(ChatUtility.JoinToMsg("FEEDBACKHISTORYSTART", null), out msgid, out nvc, out args);
		Assert.Equal("FEEDBACKHISTORYSTART", msgid);
		// A null property collection comes back as null with an empty argument array.
		Assert.Null(nvc);
		Assert.Empty(args);

		// An empty collection and a single empty argument come back as an empty collection and one
		// "" argument.
		ChatUtility.SplitMsg(ChatUtility.JoinToMsg("X", new NameValueCollection(), ""), out msgid, out nvc, out args);
		Assert.Empty(nvc);
		Assert.Equal(new string[] { "" }, args);
	}

	[Fact]
	public void UserPropertiesSurviveTheirText()
	{
		AppUserInfo info = new AppUserInfo("u1");
		info.SetPublicProperty("Color", Nasty);
		info.SetPublicProperty("Empty", "");
		info.SetPublicProperty("Gone", "x");
		// Setting a property to null removes it, so reading it later yields null.
		info.SetPublicProperty("Gone", null);

		AppUserInfo loaded = new AppUserInfo("u1");
		// Only the text form is copied, which proves it alone carries every value.
		loaded.PublicProperties = info.PublicProperties;
		Assert.Equal(Nasty, loaded.GetPublicProperty("Color"));
		Assert.Equal("", loaded.GetPublicProperty("Empty"));
		Assert.Null(loaded.GetPublicProperty("Gone"));
	}

	[Fact]
	public void PortalPropertiesSurviveTheirText()
	{
		AppPortalInfo info = new AppPortalInfo("p");
		info.SetProperty("Announcement", Nasty);
		info.SetProperty("a=b", "1");

		AppPortalInfo loaded = new AppPortalInfo("p");
		loaded.Properties = info.Properties;
		Assert.Equal(Nasty, loaded.GetProperty("Announcement"));
		Assert.Equal("1", loaded.GetProperty("a=b"));
		// The count of 2 shows that a key containing '=' is not split into extra entries.
		Assert.Equal(2, loaded.LoadProperties().Count);
	}
}
