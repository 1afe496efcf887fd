/*
 * Drives the SupportAgent channel and support sessions in-process. Agent creates a department,
 * lists a user as its agent and connects that user to SupportAgent. Command sends an
 * LSAGENT_COMMAND and returns the messages its sync pushed, and One picks the single pushed
 * message that holds a given value. Data runs DataManager calls under the portal lock. Mail runs a
 * minimal SMTP listener on the test port while an action sends mail. Uid adds part of a new GUID
 * to each name, so tests sharing one portal and one database don't collide.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;
using ZalroRio;

public class SupportAgentTests
{
	internal static string Uid(string prefix)
	{
		// Keeps the first eight hex digits of a new GUID, for example agent-1a2b3c4d.
		return prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
	}

	/// <summary>
	/// The data manager shares one database connection with the portal's scheduler: used under the portal lock.
	/// </summary>
	internal static T Data<T>(Func<ChatDataManager, T> call)
	{
		lock (InProcess.Portal)
		{
			return call(InProcess.Portal.DataManager);
		}
	}

	static SupportDepartment Department(string name)
	{
		// Scans every department for the name: the first match wins, and null means there is none.
		// Names made by Uid keep the match unique.
		foreach (SupportDepartment d in Data(dm => dm.GetDepartments()))
		{
			if (d.Name == name)
			{
				return d;
			}
		}
		return null;
	}

	/// <summary>
	/// A user listed as agent of a new department of that name, connected to SupportAgent.
	/// </summary>
	internal static ChatClient Agent(string dept, string userid = null)
	{
		userid = userid ?? Uid("agent");
		// The department must exist before its id can be looked up for AddAgent. The lambda
		// returns 0 only because Data needs a result.
		Data(dm => { dm.AddDepartment(dept); dm.AddAgent(Department(dept).DepartmentId.ToString(), userid); return 0; });
		ChatClient agent = new ChatClient(userid);
		// The user connects only after being listed as an agent. The first Sync takes whatever the
		// connect left pending, so later syncs return only new pushes.
		Assert.Equal("READY", agent.Connect("SupportAgent"));
		agent.Sync();
		return agent;
	}

	/// <summary>
	/// The arguments of the one pushed message with this id that holds value among them.
	/// </summary>
	internal static string[] One(ArrayList messages, string msgid, string value)
	{
		ArrayList found = new ArrayList();
		foreach (string[] args in ChatClient.Find(messages, msgid))
		{
			// Array.IndexOf compares whole arguments, so value must equal one argument exactly.
			if (Array.IndexOf(args, value) >= 0) found.Add(args);
		}
		// Assert.Single fails unless exactly one message matched.
		return (string[])Assert.Single(found);
	}

	static ArrayList Command(ChatClient c, params string[] args)
	{
		return c.Sync(ChatClient.Msg("LSAGENT_COMMAND", args));
	}

	/// <summary>
	/// Runs send while a minimal SMTP server on 127.0.0.1:2526+offset takes mail; returns the first
	/// DATA holding marker, or null after 10 s.
	/// </summary>
	static string Mail(string marker, Action send)
	{
		// This is the SMTP port InProcess.Prepare writes into the test web.config: 2526 plus the
		// offset.
		TcpListener listener = new TcpListener(IPAddress.Loopback, 2526 + Ports.Offset);
		listener.Start();
		string found = null;
		// The thread accepts connections until a DATA body holding marker has been seen. Any
		// socket error, including the one raised when listener.Stop interrupts AcceptTcpClient,
		// ends the thread silently.
		Thread server = new Thread(() =>
		{
			try
			{
				while (found == null)
				{
					using (TcpClient client = listener.AcceptTcpClient())
					{
						client.ReceiveTimeout = 5000;
						StreamReader r = new StreamReader(client.GetStream());
						StreamWriter w = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
						w.WriteLine("220 test");
						StringBuilder data = null;
						string line;
						while ((line = r.ReadLine()) != null)
						{
							// Between DATA and the lone "." line, every line is body text.
							if (data != null && line != ".") { data.AppendLine(line); continue; }
							// At the closing ".", the body is kept if it contains marker. The dot
							// then falls through and is answered "250 ok".
							if (data != null && data.ToString().Contains(marker)) found = data.ToString();
							string cmd = line.ToUpperInvariant();
							// Only DATA and QUIT, compared upper-cased, get special replies. Every
							// other line is answered "250 ok".
							data = cmd == "DATA" ? new StringBuilder() : null;
							w.WriteLine(cmd == "DATA" ? "354 go" : cmd == "QUIT" ? "221 bye" : "250 ok");
							if (cmd == "QUIT") break;
						}
					}
				}
			}
			catch (Exception)
			{
			}
		});
		server.Start();
		try
		{
			send();
			// Join waits at most 10 s, and found stays null if no matching mail arrived. Stopping
			// the listener in finally frees the port for the next test.
			server.Join(10000);
		}
		finally
		{
			listener.Stop();
		}
		return found;
	}

	[Fact]
	public void DepartmentsAreCreatedStaffedRenamedAndDeleted()
	{
		string name = Uid("dept"), renamed = name + "-r";
		ChatClient agent = Agent(Uid("home")), other = Agent(Uid("home"));
		// tree syncs the other agent and returns the first argument of the last LSDEPARTMENTTREE
		// pushed, so each check sees the tree as it is after the command before it. It throws if
		// no tree was pushed.
		Func<string> tree = () => { ArrayList t = ChatClient.Find(other.Sync(), "LSDEPARTMENTTREE"); return ((string[])t[t.Count - 1])[0]; };
		Command(agent, "DEPARTMENT_CREATE", name);
		Assert.Contains(name, tree());
		string id = Department(name).DepartmentId.ToString();
		Command(agent, "DEPARTMENT_ADDAGENT", id, "alice");
		Assert.Equal("alice", Department(name).Agents[0].UserId);
		Assert.True(Data(dm => dm.IsAgent("alice")));
		Assert.Contains("userid=\"alice\"", tree());
		// Adding an unknown user answers a COMMAND_RETURN that holds MESSAGE_ADDAGENT_NOUSER and
		// the user's name.
		string[] nouser = (string[])ChatClient.Find(Command(agent, "DEPARTMENT_ADDAGENT", id, "nobody-x"), "COMMAND_RETURN")[0];
		Assert.Equal(new[] { "MESSAGE_ADDAGENT_NOUSER", "nobody-x" }, nouser);
		Command(agent, "DEPARTMENT_REMOVEAGENT", id, "alice");
		Assert.DoesNotContain("userid=\"alice\"", tree());
		Command(agent, "DEPARTMENT_RENAME", id, renamed);
		Assert.Contains(renamed, ChatApi.GetDepartments());
		Assert.Contains(renamed, tree());
		Command(agent, "DEPARTMENT_DELETE", id);
		Assert.DoesNotContain(renamed, ChatApi.GetDepartments());
		Assert.DoesNotContain(renamed, tree());
		other.Disconnect();
		agent.Disconnect();
	}

	[Fact]
	public void FeedbackIsMailedThenCommentedAndDeleted()
	{
		string title = Uid("fbtitle");
		ChatClient agent = Agent(Uid("fb"));
		SupportAgentChannel channel = (SupportAgentChannel)agent.Place;
		ChatIdentity ann = new ChatClient(Uid("fb-ann")).Identity;
		// AddFeedback runs under the portal lock. Its mail is recognised by the unique title.
		string mail = Mail(title, () => { lock (InProcess.Portal) channel.AddFeedback(ann, "Ann", null, title, "the content"); });
		Assert.Contains("Feedback from Ann: " + title, mail);
		// Argument 6 of the FEEDBACK push holds the title.
		Assert.Equal(title, One(agent.Sync(), "FEEDBACK", title)[6]);
		// The id is found by title among all loaded feedbacks, and stays 0 if none matches.
		int id = 0;
		foreach (SupportFeedback f in Data(dm => dm.LoadFeedbacks(false)))
		{
			if (f.Title == title) id = f.FeedbackId;
		}
		string[] updated = One(Command(agent, "FEEDBACK_COMMENT", id.ToString(), "answered"), "FEEDBACKUPDATE", title);
		// FEEDBACKUPDATE carries the comment at index 8 and the commenting agent's display name at
		// index 9.
		Assert.Equal(new[] { "answered", agent.Identity.DisplayName }, new[] { updated[8], updated[9] });
		Assert.Equal("answered", Data(dm => dm.LoadFeedback(id)).Comment);
		Assert.Equal(ann.UniqueId, Data(dm => dm.LoadFeedback(id)).CustomerId);
		One(Command(agent, "FEEDBACK_DELETE", id.ToString()), "FEEDBACKDELETE", title);
		Assert.Null(Data(dm => dm.LoadFeedback(id)));
		agent.Disconnect();
	}

	[Fact]
	public void SendMailReachesTheSmtpServer()
	{
		string subject = Uid("subject");
		ChatClient agent = Agent(Uid("mail"));
		// The unique subject is the marker Mail waits for, and the recipient address must appear
		// in the captured message.
		string mail = Mail(subject, () => Command(agent, "SENDMAIL", "agent@example.com", "someone@example.com", subject, "hello"));
		Assert.Contains("someone@example.com", mail);
		agent.Disconnect();
	}

	[Fact]
	public void SettingsAreSavedAndLoadedOnlyUnderLS()
	{
		string name = Uid("LS_test");
		ChatClient agent = Agent(Uid("set"));
		// SAVESETTING echoes one message, and LOADSETTING returns the name and its value. The name
		// Other gets "Invalid Setting" as the third argument of a SYS_DEBUG_MESSAGE instead.
		Assert.Single(ChatClient.Find(Command(agent, "SAVESETTING", name, "<x/>"), "SAVESETTING"));
		Assert.Equal(new[] { name, "<x/>" }, (string[])ChatClient.Find(Command(agent, "LOADSETTING", name), "LOADSETTING")[0]);
		Assert.Equal("Invalid Setting", ((string[])ChatClient.Find(Command(agent, "LOADSETTING", "Other"), "SYS_DEBUG_MESSAGE")[0])[2]);
		agent.Disconnect();
	}

	[Fact]
	public void SessionIsRatedAndFoundByCustomerAndSearch()
	{
		ChatClient agent = Agent(Uid("sess"));
		ChatClient customer = new ChatClient(Uid("cust"), true);
		string cid = customer.Identity.UniqueId, name = Uid("Carl");
		// wait is called twice for the same customer: while the customer is queued it answers
		// WAITING:, and after the agent accepts it answers READY:.
		Func<string> wait = () => SupportCustomerHandler.ExecuteRequest("WAIT", customer.Identity, cid, name, "127.0.0.1", "en-us", "Linux", "Test", "http://a.example/", "", "carl@example.com", "", "help?", "");
		Assert.StartsWith("WAITING:", wait());
		Command(agent, "ACCEPTCUSTOMER", cid);
		string ready = wait();
		Assert.StartsWith("READY:SupportSession:", ready);
		// The place name runs from after "READY:" up to the first "&". For example,
		// READY:SupportSession:x&... gives SupportSession:x.
		string place = ready.Substring(6, ready.IndexOf('&') - 6);
		// A second client with the agent's identity joins the session, and the agent's
		// SupportAgent connection stays open.
		ChatClient agentInSession = new ChatClient(agent.Identity);
		Assert.Equal("READY", customer.Connect(place));
		Assert.Equal("READY", agentInSession.Connect(place));
		customer.Sync(ChatClient.Msg("USER_MESSAGE", "hello " + name, null, null, null, "0"));
		ChatMsgData[] logged = new ChatMsgData[0];
		// The message may be stored after the sync returns, so the test polls up to 100 times at
		// 50 ms, about 5 s.
		for (int i = 0; i < 100 && logged.Length == 0; i++)
		{
			Thread.Sleep(50);
			logged = Data(dm => dm.LoadSessionMessages(dm.GetLastSession(cid).SessionId));
		}
		Assert.Equal(new[] { "hello " + name, cid }, new[] { Assert.Single(logged).Text, logged[0].SenderId });
		// A customer rating of 4 answers one LSAGENTRATING, and the rating later shows in the
		// session record.
		Assert.Single(ChatClient.Find(customer.Sync(ChatClient.Msg("LSCUSTOMER_COMMAND", "SETAGENTRATING", "4")), "LSAGENTRATING"));
		// A customer who sends an agent command gets INVALIDCOMMAND.
		Assert.Equal("INVALIDCOMMAND", ChatJobTests.First(customer.Sync(ChatClient.Msg("LSAGENT_COMMAND", "SENDFILE", "a.txt", "aGk=")), "SYS_ERROR_MESSAGE")[0]);

		string[] session = (string[])ChatClient.Find(Command(agent, "LOADCUSTOMERSESSIONS", cid), "CUSTOMERSESSION")[0];
		// CUSTOMERSESSION holds the agent id, customer id, customer name and rating at indexes 3,
		// 4, 5 and 12.
		Assert.Equal(new[] { agent.Identity.UniqueId, cid, name, "4" }, new[] { session[3], session[4], session[5], session[12] });
		string today = DateTime.Now.ToString("yyyy-MM-dd");
		// Searching today's sessions by agent id and customer name finds exactly this session,
		// compared by its first argument.
		ArrayList found = ChatClient.Find(Command(agent, "SEARCHAGENTSESSIONS", today, today, agent.Identity.UniqueId, "", name, "", "", ""), "AGENTSESSION");
		Assert.Equal(session[0], ((string[])Assert.Single(found))[0]);
		agentInSession.Disconnect();
		customer.Disconnect();
		agent.Disconnect();
	}

	[Fact]
	public void ServerStatusListsThePortalForAnAdministrator()
	{
		// Listing admin as the agent of a new department connects admin to SupportAgent, where
		// LSADMIN_COMMAND is sent.
		ChatClient admin = Agent(Uid("admins"), "admin");
		string[] status = (string[])ChatClient.Find(admin.Sync(ChatClient.Msg("LSADMIN_COMMAND", "LOADSERVERSTATUS")), "SERVERSTATUS")[0];
		Assert.Contains("<portal name=\"ZalroRio\"", status[0]);
		Assert.Contains("id=\"admin\"", status[0]);
		admin.Disconnect();
	}
}
