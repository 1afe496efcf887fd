using System;
using System.IO;
using System.Net;
using System.Security.Principal;
using System.Threading;
using System.Web;
using Xunit;
using ZalroRio;

public class SupportCustomerTests
{
	[Fact]
	public void VisitKeepsTheGuestIdAndWaitFindsNoAgent()
	{
		CookieContainer cookies = new CookieContainer();
		Assert.StartsWith("READY:Guest:", SupportHttp.Send("SupportCustomer.ashx?Type=VISIT", null, cookies));
		string id = cookies.GetCookies(new Uri(Ports.Url(8080, "")))["CCUID"].Value;
		Assert.Equal("READY:" + id, SupportHttp.Send("SupportCustomer.ashx?Type=VISIT", null, cookies));
		Assert.Equal("NOAGENT:", SupportHttp.Send("SupportCustomer.ashx?Type=WAIT&Name=cust", null, cookies));
	}

	static string Customer(string type, ChatIdentity customer)
	{
		return SupportCustomerHandler.ExecuteRequest(type, customer, customer.UniqueId, customer.DisplayName, "127.0.0.1", "en-us", "Unix", "Test 1", "", "", "c@localhost", "", "help", "");
	}

	[Fact]
	public void AgentAcceptsAWaitingCustomerAndTheSessionIsLogged()
	{
		string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
		ChatClient agent = new ChatClient("sup-agent-" + tag);
		ChatDataManager data = agent.Portal.DataManager;
		lock (agent.Portal)
		{
			data.AddDepartment("sup-" + tag);
			data.AddAgent(Array.Find(data.GetDepartments(), d => d.Name == "sup-" + tag).DepartmentId.ToString(), agent.Identity.UniqueId);
		}
		Assert.Equal("READY", agent.Connect("SupportAgent"));
		agent.Sync();
		ChatClient customer = new ChatClient("sup-cust-" + tag, true);
		string cid = customer.Identity.UniqueId;
		Assert.StartsWith("WAITING:", Customer("WAIT", customer.Identity));
		string[][] got = (string[][])ChatClient.Find(agent.Sync(ChatClient.Msg("LSAGENT_COMMAND", "ACCEPTCUSTOMER", cid)), "LSAGENT_COMMAND").ToArray(typeof(string[]));
		Assert.Contains(got, a => a[0] == "ACCEPTCUSTOMER" && a[1] == cid && a[2] == "ACCEPT");
		string channel = "SupportSession:" + cid;
		Assert.Equal("READY:" + channel + "&sup-agent-" + tag, Customer("WAIT", customer.Identity));

		ChatClient agentInSession = new ChatClient(agent.Identity);
		Assert.Equal("READY", customer.Connect(channel));
		Assert.Equal("READY", agentInSession.Connect(channel));
		customer.Sync(ChatClient.Msg("USER_MESSAGE", "hello agent " + tag, null, null, null, "0"));
		ChatMsgData[] logged = new ChatMsgData[0];
		for (int i = 0; i < 100 && logged.Length == 0; i++)
		{
			Thread.Sleep(50);
			lock (agent.Portal)
			{
				logged = data.LoadSessionMessages(data.GetLastSession(cid).SessionId);
			}
		}
		Assert.Single(logged);
		Assert.Equal("hello agent " + tag, logged[0].Text);
		Assert.Equal(cid, logged[0].SenderId);
		agentInSession.Disconnect();
		customer.Disconnect();
		agent.Disconnect();
	}

	/// <summary>
	/// SupportCustomer.ashx in-process, for the logged-on user of that name.
	/// </summary>
	static string AsUser(string user, string query)
	{
		StringWriter body = new StringWriter();
		HttpContext context = new HttpContext(new HttpRequest("SupportCustomer.ashx", "http://127.0.0.1/SupportCustomer.ashx", query), new HttpResponse(body));
		context.User = new GenericPrincipal(new GenericIdentity(user, "Forms"), new string[0]);
		HttpContext.Current = context;
		try
		{
			new SupportCustomerHandler().ProcessRequest(context);
		}
		finally
		{
			HttpContext.Current = null;
		}
		return body.ToString();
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
			Assert.StartsWith("INVITE:", AsUser(user, "Type=VISIT"));
		}
		Assert.Equal("READY:SupportSession:" + ann, AsUser(ann, "Type=ACCEPT"));
		Assert.Equal("READY", AsUser(bob, "Type=REJECT"));
		SupportAgentTests.One(agent.Sync(), "LSCUSTOMER_REJECTINVITE", bob);
		agent.Disconnect();
	}
}
