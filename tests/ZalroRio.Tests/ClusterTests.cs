/*
 * Each client-side check runs a static method inside a fresh application domain through OnClient.
 * The domain's temporary config names the server's NLB handler, and the method hands its outcome
 * back as the domain's "result" data. Other tests call the handler directly over HTTP with a
 * serialized request, or insert rows through SQL before counting them on the client. Once the
 * support-visit test has stopped the cluster server, requests through the web client fail.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using Xunit;
using ZalroRio;

/// <summary>
/// Cluster (NLB) mode. The program's client code runs in an application domain of this process
/// whose settings name the NLB handler of the cluster server on 8080; the web client on 8091
/// forwards to the cluster server on 8090, which one test stops at its end.
/// </summary>
public class ClusterTests
{
	static string OnClient(CrossAppDomainDelegate call)
	{
		// Copying the current domain's setup keeps its base directory and probing, so the new
		// domain loads the same assemblies; only the config file is swapped.
		AppDomainSetup setup = AppDomain.CurrentDomain.SetupInformation;
		setup.ConfigurationFile = Path.GetTempFileName();
		File.WriteAllText(setup.ConfigurationFile, "<configuration><appSettings><add key='ZalroRio.ClusterServerUrl' value='" + Ports.Url(8080, "ChatNLBService.ashx") + "'/></appSettings></configuration>");
		AppDomain domain = AppDomain.CreateDomain("cluster-client", null, setup);
		try
		{
			domain.DoCallBack(call);
			// The callback stores its string under "result" in its own domain, and it is read here
			// before the domain is unloaded.
			return (string)domain.GetData("result");
		}
		finally
		{
			AppDomain.Unload(domain);
		}
	}

	static void ConfigAndEcho()
	{
		ChatApi.SetConfig("ClusterTest", "set-on-client");
		// Reports whether the domain runs as a cluster client, reads back through the server the
		// value it just set, and echoes bytes through NLBTestData, giving "True set-on-client
		// echo".
		AppDomain.CurrentDomain.SetData("result", ClusterSupport.IsClusterClient + " " + ChatApi.GetConfig("ClusterTest") + " " + Encoding.ASCII.GetString(ChatApi.NLBTestData(Encoding.ASCII.GetBytes("echo"))));
	}

	[Fact]
	public void ChatApiOnClientIsAnsweredByServer()
	{
		Assert.Equal("True set-on-client echo", OnClient(ConfigAndEcho));
	}

	static void SendFileToNoPlace()
	{
		try
		{
			DialogSendFile.SendFileImpl(new GeneralChatIdentity("Ann", false, "ann", ""), false, "NoSuchPlace", "", "", "a.txt", "", "text/plain", 1);
		}
		catch (Exception x)
		{
			// The server's exception reaches the client as a thrown exception, and its message is
			// kept.
			AppDomain.CurrentDomain.SetData("result", x.Message);
		}
	}

	static void CountMessages()
	{
		int total;
		ChatApi.GetMessages("Lobby", "ClusterCount", 1, 0, out total);
		AppDomain.CurrentDomain.SetData("result", total.ToString());
	}

	[Fact]
	public void MessagesPagedOnClientAreCountedOnServer()
	{
		using (SqlConnection conn = new SqlConnection("Server=127.0.0.1," + (14330 + Ports.Offset) + ";Database=ZalroRio;User Id=sa;Password=zalrorio;"))
		{
			conn.Open();
			// Clearing earlier rows first makes the server-side total exactly the two inserted,
			// even though the client asks for pages of one.
			new SqlCommand("DELETE FROM ZalroRio_LogMessage WHERE Place='ClusterCount'", conn).ExecuteNonQuery();
			new SqlCommand("INSERT INTO ZalroRio_LogMessage (MsgTime,Location,Place,Whisper,Text) VALUES (GETDATE(),'lobby','ClusterCount',0,'one')", conn).ExecuteNonQuery();
			new SqlCommand("INSERT INTO ZalroRio_LogMessage (MsgTime,Location,Place,Whisper,Text) VALUES (GETDATE(),'lobby','ClusterCount',0,'two')", conn).ExecuteNonQuery();
		}
		Assert.Equal("2", OnClient(CountMessages));
	}

	[Fact]
	public void ServerErrorIsThrownOnClient()
	{
		Assert.Equal("Invalid Place:NoSuchPlace", OnClient(SendFileToNoPlace));
	}

	[Fact]
	public void MethodWithoutChatServerTypeIsRefused()
	{
		string file = Path.GetTempFileName();
		using (FileStream fs = File.Create(file))
		{
			// The request is an array of type name, method name, a string array and an argument
			// array. EnsureInitialized lacks the ChatServerType attribute, so the reply carries a
			// null result and the refusal text.
			new BinaryFormatter().Serialize(fs, new object[] { typeof(ClusterSupport).AssemblyQualifiedName, "EnsureInitialized", new string[0], new object[0] });
		}
		WebClient wc = new WebClient();
		// The header marks the request as an NLB call; without it the handler answers with a plain
		// notice, as NlbHandlerWithoutHeaderRefuses checks.
		wc.Headers["ZalroRio.NLB"] = "1";
		object[] answer = (object[])new BinaryFormatter().Deserialize(new MemoryStream(wc.UploadFile(Ports.Url(8080, "ChatNLBService.ashx"), file)));
		Assert.Null(answer[0]);
		Assert.Equal("Method or class must be declared as [ChatServerTypeAttribute] : EnsureInitialized", answer[1]);
	}

	[Fact]
	public void StringTableFindsAStringByItsId()
	{
		StringTable table = new StringTable();
		int first = table.Add("first");
		table.Add("second");
		Assert.Equal("first", table[first]);
		Assert.Equal(first, table["first"]);
	}

	[Fact]
	public void NlbHandlerWithoutHeaderRefuses()
	{
		Assert.Equal("This file is just for NLB service. do not need browse it directly!", new WebClient().DownloadString(Ports.Url(8080, "ChatNLBService.ashx")));
	}

	/// <summary>
	/// A new guest is answered by the client itself ("READY:Guest:id&amp;"); a known one by
	/// ExecuteRequest, which a client runs on the server.
	/// </summary>
	[Fact]
	public void SupportVisitOnClientIsAnsweredByServerAndFailsWithoutIt()
	{
		CookieContainer cookies = new CookieContainer();
		string path = "SupportCustomer.ashx?Type=VISIT";
		string first = PageHttp.Text(PageHttp.Send(path, cookies, port: 8091));
		string id = cookies.GetCookies(new Uri(Ports.Url(8091, path)))["CCUID"].Value;
		// A new guest's first visit ends in "&"; the repeated visit, which sends back the CCUID
		// cookie, does not.
		Assert.Equal("READY:" + id + "&", first);
		Assert.Equal("READY:" + id, PageHttp.Text(PageHttp.Send(path, cookies, port: 8091)));

		// Stops the cluster server at 8090 plus the port offset; the web client then answers the
		// same visit with status 500.
		ProcessStartInfo stop = new ProcessStartInfo("bash", Path.Combine(InProcess.RepoRoot, "run/stop.sh"));
		stop.UseShellExecute = false;
		stop.EnvironmentVariables["ZALRORIO_PORT"] = (8090 + Ports.Offset).ToString();
		Process.Start(stop).WaitForExit();
		using (HttpWebResponse res = PageHttp.Send(path, cookies, port: 8091))
			Assert.Equal(HttpStatusCode.InternalServerError, res.StatusCode);
	}
}
