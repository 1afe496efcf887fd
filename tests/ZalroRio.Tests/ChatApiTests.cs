/*
 * Exercises ChatApi against the in-process portal and its SQL database: lobbies, bad-word and IP
 * rules, message paging and deletion by age, online agents, instant messages and customer data.
 * Each test names its own objects through Uid, so the tests can share one portal and one database.
 * Chat traffic goes through ChatClient. Checks on data that is logged asynchronously poll with
 * WaitFor. Some checks bypass the API and go to the data manager, the SQL provider or raw SQL.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Threading;
using Xunit;
using ZalroRio;

public class ChatApiTests
{
	public ChatApiTests()
	{
		Assert.NotNull(InProcess.Portal);
	}

	static string Uid(string prefix)
	{
		return SupportAgentTests.Uid(prefix);
	}

	static void WaitFor(Func<bool> condition)
	{
		// Polls up to 100 times with 50 ms sleeps, about 5 seconds in all, and stops early once
		// the condition holds; the final Assert evaluates it once more, so a timeout fails the
		// test.
		for (int i = 0; i < 100 && !condition(); i++)
		{
			Thread.Sleep(50);
		}
		Assert.True(condition());
	}

	static IChatLobby NewLobby()
	{
		IChatLobby lobby = ChatApi.CreateLobbyInstance();
		lobby.Title = Uid("lobby");
		ChatApi.CreateLobby(lobby);
		return lobby;
	}

	[Fact]
	public void LobbiesAreCreatedReadUpdatedAndRemoved()
	{
		IChatLobby lobby = NewLobby();
		Assert.Equal(lobby.Title, ChatApi.GetLobby(lobby.LobbyId).Title);
		lobby.Topic = "new topic";
		ChatApi.UpdateLobby(lobby);
		Assert.Equal("new topic", ChatApi.GetLobby(lobby.LobbyId).Topic);
		Assert.Contains(ChatApi.GetLobbyArray(), l => l.LobbyId == lobby.LobbyId);
		ChatApi.RemoveLobby(lobby.LobbyId);
		Assert.Null(ChatApi.GetLobby(lobby.LobbyId));
	}

	[Fact]
	public void BadWordsAreAddedUpdatedAndRemoved()
	{
		IChatRule rule = ChatApi.AddBadWord(Uid("badword"), "Contains");
		// While the rule is enabled, the data manager's list shows it; once Disabled is set it
		// drops out of that list, but ChatApi.GetBadWords still returns it.
		Assert.Contains(SupportAgentTests.Data(dm => dm.GetBadWords()), r => r.RuleId == rule.RuleId);
		rule.Disabled = true;
		ChatApi.UpdateBadWord(rule);
		Assert.True(ChatApi.GetBadWord(rule.RuleId).Disabled);
		Assert.Contains(ChatApi.GetBadWords(), r => r.RuleId == rule.RuleId);
		Assert.DoesNotContain(SupportAgentTests.Data(dm => dm.GetBadWords()), r => r.RuleId == rule.RuleId);
		ChatApi.RemoveBadWord(rule.RuleId);
		Assert.Null(ChatApi.GetBadWord(rule.RuleId));
	}

	[Fact]
	public void AnIPRuleThatDeniesAnAddressKicksItsConnect()
	{
		// Random last two octets under 10.201 make it unlikely that this rule's address clashes
		// with another rule's.
		string ip = "10.201." + new Random().Next(256) + "." + new Random().Next(256);
		IChatRule rule = ChatApi.AddIPRule(ip, 5, "Deny");
		Assert.Contains(ChatApi.GetIPRules(), r => r.RuleId == rule.RuleId && r.Expression == ip && r.Sort == 5);
		// A Deny rule turns a connect from that address into KICK; switching the mode to Allow
		// then lets a fresh client get READY.
		Assert.Equal("KICK", new ChatClient(Uid("ipuser"), true, ip).Connect("GlobalChannel"));
		rule.Mode = "Allow";
		ChatApi.UpdateIPRule(rule);
		Assert.Equal("Allow", ChatApi.GetIPRule(rule.RuleId).Mode);
		ChatClient allowed = new ChatClient(Uid("ipuser"), true, ip);
		Assert.Equal("READY", allowed.Connect("GlobalChannel"));
		allowed.Disconnect();
		ChatApi.RemoveIPRule(rule.RuleId);
		Assert.Null(ChatApi.GetIPRule(rule.RuleId));
	}

	[Fact]
	public void MessagesArePagedAndDeletedByAge()
	{
		IChatLobby lobby = NewLobby();
		string place = "Lobby-" + lobby.LobbyId, old = Uid("old");
		ChatClient user = new ChatClient(Uid("pager"), true);
		Assert.Equal("READY", user.Connect(place));
		user.Sync(ChatClient.Msg("USER_MESSAGE", old, null, null, null, "0"), ChatClient.Msg("USER_MESSAGE", "two", null, null, null, "0"), ChatClient.Msg("USER_MESSAGE", "three", null, null, null, "0"));
		user.Disconnect();
		int total = 0;
		// Messages reach the log asynchronously after the sync, so wait until all three are
		// counted.
		WaitFor(() => { ChatApi.GetMessages("Lobby", place, 2, 0, out total); return total == 3; });
		Assert.Equal(2, ChatApi.GetMessages("Lobby", place, 2, 0, out total).Length);
		// With a page size of 2, page index 1 holds only the third of three messages, and that is
		// the first one sent, so pages run newest first.
		Assert.Equal(old, Assert.Single(ChatApi.GetMessages("Lobby", place, 2, 1, out total)).Text);

		using (SqlConnection conn = new SqlConnection(ConfigurationSettings.AppSettings["ZalroRio.ConnectionString"]))
		{
			conn.Open();
			// Backdates the first message by three days; its unique text makes exactly one row
			// match, which the ExecuteNonQuery count asserts, so DeleteMessagesBeforeDays(2)
			// removes it and leaves a total of 2.
			SqlCommand cmd = new SqlCommand("UPDATE ZalroRio_LogMessage SET MsgTime=@time WHERE Text=@text", conn);
			cmd.Parameters.AddWithValue("@time", DateTime.Now.AddDays(-3));
			cmd.Parameters.AddWithValue("@text", old);
			Assert.Equal(1, cmd.ExecuteNonQuery());
		}
		ChatApi.DeleteMessagesBeforeDays(2);
		ChatMsgData[] left = ChatApi.GetMessages("Lobby", place, 10, 0, out total);
		Assert.Equal(2, total);
		Assert.DoesNotContain(left, m => m.Text == old);
	}

	[Fact]
	public void AgentsOnlineFollowTheAgentsConnection()
	{
		string dept = Uid("online");
		ChatClient agent = SupportAgentTests.Agent(dept);
		Assert.Contains(dept, ChatApi.GetDepartments());
		Assert.True(ChatApi.HasOnlineDepartmentAgents(dept) && ChatApi.HasReadyDepartmentAgents(dept));
		Assert.True(ChatApi.HasOnlineAgents() && ChatApi.HasReadyAgents());
		agent.Disconnect();
		Assert.False(ChatApi.HasOnlineDepartmentAgents(dept) || ChatApi.HasReadyDepartmentAgents(dept));
	}

	[Fact]
	public void InstantMessagesArePagedAndDeletedForOneSide()
	{
		ChatClient ann = new ChatClient(Uid("imann"));
		string bob = Uid("imbob");
		SqlServerDataProvider provider = new SqlServerDataProvider((AppPortal)InProcess.Portal, ConfigurationSettings.AppSettings["ZalroRio.ConnectionString"], "ZalroRio_");
		foreach (string text in new[] { "one", "two", "three" })
		{
			provider.LogInstantMessage(ann.Identity, bob, bob, text != "two", text, null);
			Thread.Sleep(20);
		}
		// int.MaxValue as the id bound takes the newest messages, two per page; passing the last
		// returned MessageId then yields only older ones, so the bound is exclusive.
		ChatMsgData[] page = provider.LoadInstantMessages(ann.Identity.UniqueId, bob, false, int.MaxValue, 2);
		Assert.Equal(new[] { "three", "two" }, new[] { page[0].Text, page[1].Text });
		Assert.Equal("one", Assert.Single(provider.LoadInstantMessages(ann.Identity.UniqueId, bob, false, page[1].MessageId, 2)).Text);
		// With the flag set and no partner, only the two messages logged with true come back; a
		// count of 0 returns every row, as the three in the last check show.
		Assert.Equal(2, provider.LoadInstantMessages(bob, null, true, int.MaxValue, 0).Length);
		// Deleting for ann's side leaves bob's view of the same conversation with all three
		// messages.
		provider.DeleteInstantMessages(ann.Identity.UniqueId, bob);
		Assert.Empty(provider.LoadInstantMessages(ann.Identity.UniqueId, bob, false, int.MaxValue, 0));
		Assert.Equal(3, provider.LoadInstantMessages(bob, ann.Identity.UniqueId, false, int.MaxValue, 0).Length);
		provider.Dispose();
	}

	[Fact]
	public void CustomerDataIsInsertedUpdatedAndCleared()
	{
		ChatDataManager dm = InProcess.Portal.DataManager;
		string customer = Uid("Guest:cd");
		lock (InProcess.Portal)
		{
			Assert.Null(dm.GetCustomerData(customer));
			dm.SetCustomerData(customer, "<a/>");
			// The second set replaces the first, and setting null removes the record, so Get
			// returns null again.
			dm.SetCustomerData(customer, "<b/>");
			Assert.Equal("<b/>", dm.GetCustomerData(customer));
			dm.SetCustomerData(customer, null);
			Assert.Null(dm.GetCustomerData(customer));
		}
	}
}
