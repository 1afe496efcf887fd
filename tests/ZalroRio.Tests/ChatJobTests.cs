/*
 * Drives the chat managers in-process through ChatClient: lobby talk and whispers, bad-word
 * refusal, lobby settings and history, queued syncs, user and moderator commands, private invites
 * and the messenger. Clients sync once after connecting to drain the join notices, so later syncs
 * carry only what the test sent. Arguments are read by position: Texts takes USER_MESSAGE argument
 * 3 as the text, and First returns the arguments of the first match. Flush runs Maintain so queued
 * log writes land before history is loaded.
 */
using System;
using System.Collections;
using System.Threading;
using Xunit;
using ZalroRio;

/// <summary>
/// The chat jobs in-process: lobbies, user and moderator commands, private chat, the messenger.
/// </summary>
public class ChatJobTests
{
	/// <summary>
	/// A new lobby made through ChatApi; returns its place name.
	/// </summary>
	internal static string NewLobby(Action<AppLobby> setup = null)
	{
		// The cast exposes settings such as Password and HistoryCount, which the setup action
		// fills in.
		AppLobby lobby = (AppLobby)ChatApi.CreateLobbyInstance();
		lobby.Title = "Lobby " + Guid.NewGuid().ToString("N");
		if (setup != null)
		{
			setup(lobby);
		}
#pragma warning disable 618
		ChatApi.CreateLobby(lobby);
#pragma warning restore 618
		return "Lobby-" + lobby.LobbyId;
	}

	/// <summary>
	/// Runs the data manager's queue (the logs) as the scheduler's Maintain does.
	/// </summary>
	internal static void Flush()
	{
		lock (InProcess.Portal)
		{
			InProcess.Portal.DataManager.Maintain();
		}
	}

	internal static string[] First(ArrayList messages, string msgid)
	{
		ArrayList found = ChatClient.Find(messages, msgid);
		return found.Count == 0 ? null : (string[])found[0];
	}

	static ArrayList Texts(ArrayList messages, int index)
	{
		ArrayList texts = new ArrayList();
		foreach (string[] args in ChatClient.Find(messages, "USER_MESSAGE"))
		{
			texts.Add(args[index]);
		}
		return texts;
	}

	[Fact]
	public void LobbyUsersTalkWhisperAndABadWordIsRefused()
	{
		string place = NewLobby();
		ChatClient ann = new ChatClient("lob-ann"), ben = new ChatClient("lob-ben"), cy = new ChatClient("lob-cy");
		Assert.Equal("READY", ann.Connect(place));
		Assert.Equal("READY", ben.Connect(place));
		Assert.Equal("READY", cy.Connect(place));
		ann.Sync();
		cy.Sync();
		ben.Sync(ChatClient.Msg("USER_MESSAGE", "hello all", null, null, null, "0"));
		Assert.Equal(new[] { "hello all" }, Texts(ann.Sync(), 3).ToArray());
		// The third argument names the target and the last "1" marks a whisper. Ann's own sync
		// carries the echo, ben receives the whisper, and cy's next sync shows only the public
		// message.
		Assert.Equal(new[] { "psst" }, Texts(ann.Sync(ChatClient.Msg("USER_MESSAGE", "psst", null, "lob-ben", null, "1")), 3).ToArray());
		Assert.Equal(new[] { "psst" }, Texts(ben.Sync(), 3).ToArray());
		Assert.Equal(new[] { "hello all" }, Texts(cy.Sync(), 3).ToArray());
		IChatRule rule = ChatApi.AddBadWord("zqfrog", "Contains");
		try
		{
			// Matching ignores case: "ZqFrog" trips the rule "zqfrog". The error text ends with
			// the rule's expression, and the message never reaches ben.
			Assert.EndsWith("zqfrog", First(ann.Sync(ChatClient.Msg("USER_MESSAGE", "a ZqFrog here", null, null, null, "0")), "SYS_ERROR_MESSAGE")[0]);
			Assert.Empty(ChatClient.Find(ben.Sync(), "USER_MESSAGE"));
		}
		finally
		{
			// Removed in finally because the rule applies portal-wide and would otherwise refuse
			// messages in later tests.
			ChatApi.RemoveBadWord(rule.RuleId);
		}
		// Cy's identity paired with ben's cookie is refused with ERROR, so a disconnect needs an
		// identity and a cookie that belong together.
		Assert.Equal("ERROR", new ChatClient(cy.Identity) { Place = cy.Place, Cookie = ben.Cookie }.Disconnect());
		Assert.Equal("READY", ben.Disconnect());
		Assert.Equal("USER", First(ann.Sync(), "ITEM_REMOVED")[0]);
		ben.Sync();
		Assert.Equal("NOCONNECTION", ben.Response.ReturnCode);
		Assert.Equal("READY", ann.Disconnect());
		Assert.Equal("READY", cy.Disconnect());
	}

	[Fact]
	public void LobbyTakesItsSettingsAndAnswersItsHistory()
	{
		string place = NewLobby(l => { l.Title = "Hall F"; l.Password = "pw"; l.HistoryCount = 2; l.ManagerList = "set-mgr"; });
		ChatClient ann = new ChatClient("set-ann");
		// Without the lobby password the connect stops at NEEDPASSWORD; on the retry the password
		// travels in the cookie.
		Assert.Equal("NEEDPASSWORD", ann.Connect(place));
		ann.Cookie.Password = "pw";
		Assert.Equal("READY", ann.Connect(place));
		Assert.Equal("Hall F", First(ann.Sync(), "PLACE_UPDATED")[2]);
		// A name in ManagerList connects without giving the password.
		Assert.Equal("READY", new ChatClient("set-mgr").Connect(place));
		foreach (string text in new[] { "one", "two", "three" })
		{
			ann.Sync(ChatClient.Msg("USER_MESSAGE", text, null, null, null, "0"));
			// Each message is flushed to the log and spaced 20 ms apart, so history holds three
			// rows in send order; HistoryCount 2 then yields the last two, oldest first.
			Flush();
			Thread.Sleep(20);
		}
		ArrayList got = ann.Sync(ChatClient.Msg("USER_COMMAND", "LOADHISTORY"));
		Assert.NotNull(First(got, "HISTORY_END"));
		Assert.Equal(new[] { "two", "three" }, Texts(got, 3).ToArray());
	}

	[Fact]
	public void LobbyHistoryShowsAWhisperOnlyToItsSenderAndTarget()
	{
		string place = NewLobby();
		ChatClient ann = new ChatClient("hw-ann"), bob = new ChatClient("hw-bob"), cy = new ChatClient("hw-cy");
		Assert.Equal("READY", ann.Connect(place));
		Assert.Equal("READY", bob.Connect(place));
		// The whisper is logged before cy joins; history later returns it to ann, its target, and
		// nothing to cy.
		bob.Sync(ChatClient.Msg("USER_MESSAGE", "psst", null, "hw-ann", null, "1"));
		Flush();
		ann.Sync();
		Assert.Equal("READY", cy.Connect(place));
		Assert.Equal(new[] { "psst" }, Texts(ann.Sync(ChatClient.Msg("USER_COMMAND", "LOADHISTORY")), 3).ToArray());
		Assert.Empty(Texts(cy.Sync(ChatClient.Msg("USER_COMMAND", "LOADHISTORY")), 3));
	}

	/// <summary>
	/// Once syncs have come in, a sync that brings no messages waits in the system's queue and
	/// is answered through its callback when the scheduler hands it out.
	/// </summary>
	[Fact]
	public void SyncWithoutMessagesIsQueuedAndAnsweredLater()
	{
		ChatClient ann = new ChatClient("queue-ann");
		Assert.Equal("READY", ann.Connect(NewLobby()));
		ManualResetEvent answered = new ManualResetEvent(false);
		IAsyncResult r = null;
		// Early syncs are answered at once, so BeginSyncData is retried every 50 ms, up to 100
		// times, until one is left pending; the callback signals only for that pending one.
		for (int i = 0; i < 100 && (r == null || r.CompletedSynchronously); i++)
		{
			Thread.Sleep(50);
			lock (ann.Portal)
			{
				r = ann.Place.Manager.BeginSyncData(ann.Identity, ann.Cookie, new string[0], null, x => { if (!x.CompletedSynchronously) answered.Set(); }, null);
			}
		}
		Assert.False(r.CompletedSynchronously);
		Assert.True(answered.WaitOne(30000));
		lock (ann.Portal)
		{
			Assert.Equal("READY", ann.Place.Manager.EndSyncData(r).ReturnCode);
		}
	}

	[Fact]
	public void UserCommandsAndAModeratorsKick()
	{
		ChatClient admin = new ChatClient("admin"), dan = new ChatClient("cmd-dan");
		Assert.Equal("READY", admin.Connect("GlobalChannel"));
		Assert.Equal("READY", dan.Connect("GlobalChannel"));
		admin.Sync();
		dan.Sync(ChatClient.Msg("USER_COMMAND", "DISPLAYNAME", "Dan F"));
		Assert.Equal("Dan F", First(admin.Sync(), "USER_RENAME")[1]);
		// A display name that equals Dan's new one except for case is refused.
		Assert.Equal("INVALIDARGUMENT", First(admin.Sync(ChatClient.Msg("USER_COMMAND", "DISPLAYNAME", "dan f")), "SYS_ERROR_MESSAGE")[0]);
		dan.Sync(ChatClient.Msg("USER_COMMAND", "ONLINESTATUS", "BUSY"));
		Assert.Equal("BUSY", First(admin.Sync(), "ITEM_UPDATED")[5]);
		dan.Sync(ChatClient.Msg("USER_COMMAND", "ONLINESTATUS", "APPEAROFFLINE"));
		Assert.Equal("USER", First(admin.Sync(), "ITEM_REMOVED")[0]);
		dan.Sync(ChatClient.Msg("USER_COMMAND", "ADDCONTACT", "admin"));
		lock (InProcess.Portal)
		{
			Assert.Equal("admin", InProcess.Portal.DataManager.GetUserInfo("cmd-dan").BuildinContacts);
		}
		// Dan cannot kick admin. Admin's kick ends dan's session with KICK and also refuses a
		// later connect under the same name.
		Assert.Equal("INVALIDIDENTITY", First(dan.Sync(ChatClient.Msg("MODERATOR_COMMAND", "KICKUSER", "admin")), "SYS_ERROR_MESSAGE")[0]);
		admin.Sync(ChatClient.Msg("MODERATOR_COMMAND", "KICKUSER", "cmd-dan"));
		dan.Sync();
		Assert.Equal("KICK", dan.Response.ReturnCode);
		Assert.Equal("KICK", new ChatClient("cmd-dan").Connect("GlobalChannel"));
		Assert.Equal("READY", admin.Disconnect());
	}

	[Fact]
	public void PrivateInviteAcceptedBringsBothIntoOneChannel()
	{
		string place = NewLobby();
		ChatClient ann = new ChatClient("prv-ann"), ben = new ChatClient("prv-ben"), cy = new ChatClient("prv-cy");
		ann.Connect(place);
		ben.Connect(place);
		cy.Connect(place);
		ben.Sync();
		cy.Sync();
		ann.Sync(ChatClient.Msg("USER_COMMAND", "PRIVATEINVITE", "prv-ben"));
		// Argument 0 of the invite is the item kind, 1 is the id used to accept or reject it, and
		// 2 is the inviter; cy, who was not invited, gets no item.
		string[] invite = First(ben.Sync(), "ITEM_ADDED");
		Assert.Equal(new[] { "PRIVATEINVITE", "prv-ann" }, new[] { invite[0], invite[2] });
		Assert.Null(First(cy.Sync(), "ITEM_ADDED"));
		string channel = First(ben.Sync(ChatClient.Msg("USER_COMMAND", "ACCEPTPRIVATE", invite[1])), "PRIVATE_CHANNEL")[0];
		Assert.Equal(channel, First(ann.Sync(), "PRIVATE_CHANNEL")[0]);
		// Each ChatClient holds one place and one cookie, so joining the private channel needs
		// fresh clients with the same identities; cy, who is outside the invite, gets ERROR.
		ChatClient ann2 = new ChatClient(ann.Identity), ben2 = new ChatClient(ben.Identity), cy2 = new ChatClient(cy.Identity);
		Assert.Equal("READY", ann2.Connect(channel));
		Assert.Equal("READY", ben2.Connect(channel));
		Assert.Equal("Private", ann2.Place.Location);
		Assert.Equal("ERROR", cy2.Connect(channel));
		ann.Sync(ChatClient.Msg("USER_COMMAND", "PRIVATEINVITE", "prv-cy"));
		// The inner sync fetches the invite id and the outer one rejects it; ann then gets an
		// alert containing "rejected".
		cy.Sync(ChatClient.Msg("USER_COMMAND", "REJECTPRIVATE", First(cy.Sync(), "ITEM_ADDED")[1]));
		Assert.Contains("rejected", First(ann.Sync(), "SYS_ALERT_MESSAGE")[0]);
	}

	[Fact]
	public void MessengerKeepsAnOfflineMessageAndAddsContactsByName()
	{
		ChatClient sam = new ChatClient("msg-sam");
		Assert.Equal("READY", sam.Connect("Messenger"));
		sam.Sync();
		// Sent to alice before she connects, and the echo's argument 7 reads "1". Flush logs the
		// message so that alice finds it in her history.
		string[] echo = First(sam.Sync(ChatClient.Msg("USER_MESSAGE", "hello alice F", null, "alice", "alice")), "USER_MESSAGE");
		Assert.Equal("1", echo[7]);
		Flush();
		ChatClient alice = new ChatClient("alice");
		Assert.Equal("READY", alice.Connect("Messenger"));
		ArrayList got = alice.Sync(ChatClient.Msg("USER_COMMAND", "LOADHISTORY"));
		Assert.Contains("hello alice F", Texts(got, 3).ToArray());
		// Adding oneself is refused even under a differently cased name, and an unknown name gets
		// ADDCONTACT_INVALIDNAME; a known name is stored in BuildinContacts.
		Assert.Equal("ADDCONTACT_CANTADDSELF", First(alice.Sync(ChatClient.Msg("USER_APPCOMMAND", "ADDCONTACTBYNAME", "Alice")), "SYS_ALERT_MESSAGE")[0]);
		Assert.Equal("ADDCONTACT_INVALIDNAME", First(sam.Sync(ChatClient.Msg("USER_APPCOMMAND", "ADDCONTACTBYNAME", "nobody-f")), "SYS_ALERT_MESSAGE")[0]);
		sam.Sync(ChatClient.Msg("USER_APPCOMMAND", "ADDCONTACTBYNAME", "bob"));
		lock (InProcess.Portal)
		{
			Assert.Equal("bob", InProcess.Portal.DataManager.GetUserInfo("msg-sam").BuildinContacts);
		}
		Assert.Equal("READY", alice.Disconnect());
		Assert.Equal("READY", sam.Disconnect());
	}
}
