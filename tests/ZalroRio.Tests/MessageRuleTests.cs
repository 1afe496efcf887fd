/*
 * Tests ChatPlace.CheckMessage through a connected ChatClient. Refusal sends one user message and
 * returns the first SYS_ERROR_MESSAGE argument, or null when the message was accepted. Portal
 * config values and bad-word rules are shared by every test in the process, so each is changed
 * only inside try and restored in finally. The locked-place test has a moderator accept one user
 * and reject another, then reads each client's result.
 */
using System;
using Xunit;
using ZalroRio;

/// <summary>
/// The rules the chat jobs rest on: ChatPlace.CheckMessage's limits and bad-word modes, a locked place's moderation.
/// </summary>
public class MessageRuleTests
{
	static string Refusal(ChatClient client, string text)
	{
		string[] error = ChatJobTests.First(client.Sync(ChatClient.Msg("USER_MESSAGE", text, null, null, null, "0")), "SYS_ERROR_MESSAGE");
		// A null from First means the sync pushed no error, so the message was accepted.
		return error == null ? null : error[0];
	}

	[Fact]
	public void CheckMessageRefusesLongMessagesLongWordsAndEachBadWordMode()
	{
		ChatClient eve = new ChatClient("rule-eve");
		Assert.Equal("READY", eve.Connect(ChatJobTests.NewLobby()));
		eve.Sync();
		string maxmsg = ChatApi.GetConfig("MaxMSGLength"), maxword = ChatApi.GetConfig("MaxWordLength");
		ChatApi.SetConfig("MaxMSGLength", "400");
		ChatApi.SetConfig("MaxWordLength", "40");
		try
		{
			// Replacing every fifth 'a' with a space leaves 400 characters in four-letter words.
			// Only the total length can cause this refusal, and with the limit at 400, a message
			// of exactly 400 characters is already refused.
			Assert.EndsWith("(400).", Refusal(eve, new string('a', 400).Replace("aaaaa", "aaaa ")));
			// A 40-letter word is refused at limit 40. Two 39-letter words joined by a dot pass,
			// so a dot ends a word.
			Assert.EndsWith("(40).", Refusal(eve, "x " + new string('b', 40)));
			Assert.Null(Refusal(eve, new string('b', 39) + "." + new string('b', 39)));
		}
		finally
		{
			ChatApi.SetConfig("MaxMSGLength", maxmsg);
			ChatApi.SetConfig("MaxWordLength", maxword);
		}
		// One rule is added for each mode. Each call returns its rule, so the finally block can
		// remove it by RuleId.
		IChatRule[] rules = { ChatApi.AddBadWord("qzcon", "Contains"), ChatApi.AddBadWord("qzword", "Word"), ChatApi.AddBadWord("qz*wide", "Wide"), ChatApi.AddBadWord("qz[0-9]+rx", "RegExp") };
		try
		{
			Assert.EndsWith("qzcon", Refusal(eve, "inqzconside"));
			// Word mode matches whole words regardless of case: QZWORD is refused, but qzwordy
			// passes.
			Assert.EndsWith("qzword", Refusal(eve, "say QZWORD now"));
			Assert.Null(Refusal(eve, "say qzwordy now"));
			// The Wide pattern qz*wide matches "qz far and wide" but not "qz.wid", whose text
			// stops before "wide".
			Assert.EndsWith("qz*wide", Refusal(eve, "qz far and wide"));
			Assert.Null(Refusal(eve, "qz.wid"));
			Assert.EndsWith("qz[0-9]+rx", Refusal(eve, "a qz42rx b"));
			Assert.Null(Refusal(eve, "a qzrx b"));
		}
		finally
		{
			foreach (IChatRule rule in rules)
			{
				ChatApi.RemoveBadWord(rule.RuleId);
			}
		}
	}

	[Fact]
	public void LockedPlaceWaitsForAModeratorWhoAcceptsOrRejects()
	{
		string place = ChatJobTests.NewLobby(l => l.Locked = true);
		ChatClient admin = new ChatClient("admin"), fay = new ChatClient("lock-fay"), gus = new ChatClient("lock-gus");
		// With no moderator in the place, a connect answers LOCKED. After admin joins, connects
		// answer READY but still wait for acceptance, so LOADHISTORY gets no HISTORY_BEGIN.
		Assert.Equal("LOCKED", fay.Connect(place));
		Assert.Equal("READY", admin.Connect(place));
		Assert.Equal("READY", fay.Connect(place));
		Assert.Equal("READY", gus.Connect(place));
		Assert.Null(ChatJobTests.First(fay.Sync(ChatClient.Msg("USER_COMMAND", "LOADHISTORY")), "HISTORY_BEGIN"));
		admin.Sync(ChatClient.Msg("MODERATOR_COMMAND", "ACCEPTUSER", "lock-fay"), ChatClient.Msg("MODERATOR_COMMAND", "REJECTUSER", "lock-gus"));
		Assert.NotNull(ChatJobTests.First(fay.Sync(ChatClient.Msg("USER_COMMAND", "LOADHISTORY")), "HISTORY_BEGIN"));
		gus.Sync();
		// The rejection reaches gus on his next sync, as the ReturnCode of his response.
		Assert.Equal("REJECTED", gus.Response.ReturnCode);
	}
}
