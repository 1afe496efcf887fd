/*
 * Tests drive the support-customer handler in two ways: over HTTP with a shared cookie container,
 * and in-process as a named logged-on user. The VISIT tests check two things. A guest id cookie
 * set on the first visit is reused on the next, and a stored name cookie holding a quote is
 * replaced by a guest name taken from that id. In the invitation test an agent invites two users.
 * One accepts, the other rejects, and the agent receives the rejection.
 */
using System;
using System.Net;
using Xunit;
using ZalroRio;

public class SupportCustomerTests
{
	[Fact]
	public void VisitKeepsTheGuestIdAndWaitFindsNoAgent()
	{
		CookieContainer cookies = new CookieContainer();
		// The first VISIT issues the CCUID cookie into the container, so the second VISIT must
		// report that same id.
		Assert.StartsWith("READY:Guest:", SupportHttp.Send("SupportCustomer.ashx?Type=VISIT", null, cookies));
		string id = cookies.GetCookies(new Uri(Ports.Url(8080, "")))["CCUID"].Value;
		Assert.Equal("READY:" + id, SupportHttp.Send("SupportCustomer.ashx?Type=VISIT", null, cookies));
		Assert.Equal("NOAGENT:", SupportHttp.Send("SupportCustomer.ashx?Type=WAIT&Name=cust", null, cookies));
	}

	[Fact]
	public void StoredNameWithAQuoteGivesWayToTheGuestName()
	{
		CookieContainer cookies = new CookieContainer();
		Uri uri = new Uri(Ports.Url(8080, ""));
		SupportHttp.Send("SupportCustomer.ashx?Type=VISIT", null, cookies);
		string id = cookies.GetCookies(uri)["CCUID"].Value;
		// Planting a name cookie containing an apostrophe makes the next VISIT overwrite it.
		cookies.Add(uri, new Cookie("CCLSGN", "O'Hara"));
		SupportHttp.Send("SupportCustomer.ashx?Type=VISIT", null, cookies);
		// The replacement name is "Guest_" plus the eight characters of the id starting at index
		// 6.
		Assert.Equal("Guest_" + id.Substring(6, 8), cookies.GetCookies(uri)["CCLSGN"].Value);
	}

	/// <summary>
	/// SupportCustomer.ashx in-process, for the logged-on user of that name.
	/// </summary>
	static string AsUser(string user, string query)
	{
		// Runs the handler inside a simulated request whose logged-on user is the given name,
		// without HTTP or cookies.
		return InProcess.InRequest("SupportCustomer.ashx", query, user, c => new SupportCustomerHandler().ProcessRequest(c));
	}

	[Fact]
	public void LoggedOnCustomerAcceptsOrRejectsAnAgentsInvitation()
	{
		ChatClient agent = SupportAgentTests.Agent(SupportAgentTests.Uid("inv"));
		string ann = SupportAgentTests.Uid("ann"), bob = SupportAgentTests.Uid("bob");
		foreach (string user in new[] { ann, bob })
		{
			Assert.Equal("READY:" + user, AsUser(user, "Type=VISIT"));
			agent.Sync(ChatClient.Msg("LSAGENT_COMMAND", "INVITECUSTOMER", user));
			// After the agent's invitation, the same VISIT answers INVITE instead of READY.
			Assert.StartsWith("INVITE:", AsUser(user, "Type=VISIT"));
		}
		Assert.Equal("READY:SupportSession:" + ann, AsUser(ann, "Type=ACCEPT"));
		Assert.Equal("READY", AsUser(bob, "Type=REJECT"));
		// Only the rejecting user is reported back to the agent as a rejection message.
		SupportAgentTests.One(agent.Sync(), "LSCUSTOMER_REJECTINVITE", bob);
		agent.Disconnect();
	}
}
