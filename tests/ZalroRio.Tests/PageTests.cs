using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.UI;
using Xunit;
using ZalroRio;

/// <summary>
/// HTTP to the started program (8080 unless told), with cookies kept per visitor.
/// </summary>
static class PageHttp
{
	public static HttpWebResponse Send(string path, CookieContainer cookies, string contentType = null, byte[] body = null, int port = 8080)
	{
		HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Ports.Url(port, path));
		req.AllowAutoRedirect = false;
		req.CookieContainer = cookies ?? new CookieContainer();
		if (body != null)
		{
			req.Method = "POST";
			req.ContentType = contentType;
			using (Stream s = req.GetRequestStream())
				s.Write(body, 0, body.Length);
		}
		try { return (HttpWebResponse)req.GetResponse(); }
		catch (WebException e) when (e.Response != null) { return (HttpWebResponse)e.Response; }
	}

	public static string Text(HttpWebResponse r)
	{
		using (r)
		using (StreamReader sr = new StreamReader(r.GetResponseStream()))
			return sr.ReadToEnd();
	}

	/// <summary>
	/// SupportService.SupportLogin sets the Forms cookie.
	/// </summary>
	public static CookieContainer Logon(string user, string password)
	{
		CookieContainer c = new CookieContainer();
		Text(Send("SupportService.asmx/SupportLogin", c, "application/x-www-form-urlencoded", Encoding.ASCII.GetBytes("loginName=" + user + "&password=" + password)));
		return c;
	}

	/// <summary>
	/// Posts the page's form back (its hidden fields, btnUpload, the file if any) as multipart.
	/// </summary>
	public static string Upload(string path, CookieContainer c, string filename, string content)
	{
		string page = Text(Send(path, c));
		StringBuilder sb = new StringBuilder();
		string b = "----zalrorio";
		foreach (Match m in Regex.Matches(page, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]*\" value=\"([^\"]*)\""))
			sb.Append("--" + b + "\r\nContent-Disposition: form-data; name=\"" + m.Groups[1].Value + "\"\r\n\r\n" + m.Groups[2].Value + "\r\n");
		sb.Append("--" + b + "\r\nContent-Disposition: form-data; name=\"btnUpload\"\r\n\r\nSend\r\n");
		if (filename != null)
			sb.Append("--" + b + "\r\nContent-Disposition: form-data; name=\"input_file\"; filename=\"" + filename + "\"\r\nContent-Type: text/plain\r\n\r\n" + content + "\r\n");
		sb.Append("--" + b + "--\r\n");
		return Text(Send(path, c, "multipart/form-data; boundary=" + b, Encoding.UTF8.GetBytes(sb.ToString())));
	}
}

public class PageTests
{
	[Fact]
	public void FramePageShowsTheLicenceRefusal()
	{
		string html = PageHttp.Text(PageHttp.Send("ChatFrame.aspx?Place=GlobalChannel&GuestName=frame-ann", null));
		Assert.Contains("Not Connected Yet", html);
		Assert.Contains("ERROR:License file not found", html);
	}

	/// <summary>
	/// ChatFrame.aspx for c's place and name in-process (ProcessRequest runs its OnInit), holding c's
	/// connection as its Connect would (which the licence check refuses under an HttpContext);
	/// returns what call gives.
	/// </summary>
	static string Frame(ChatClient c, Func<ChatFramePage, string> call)
	{
		return InProcess.InRequest("ChatFrame.aspx", "Place=" + c.Place.PlaceName + "&GuestName=" + c.Identity.DisplayName, null, context =>
		{
			ChatFramePage page = new ChatFramePage();
			page.ProcessRequest(context);
			Type t = typeof(ChatFramePage).GetNestedType("ClientData", BindingFlags.NonPublic);
			object data = Activator.CreateInstance(t);
			t.GetField("identity").SetValue(data, c.Identity);
			t.GetField("place").SetValue(data, c.Place);
			t.GetField("cookie").SetValue(data, c.Cookie);
			t.GetField("connected").SetValue(data, true);
			typeof(ChatFramePage).GetField("_clientdata", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(page, data);
			context.Response.Write(call(page));
		});
	}

	/// <summary>
	/// The page shows the messages that its previous sync fetched.
	/// </summary>
	static string Messages(ChatFramePage page)
	{
		page.GetMessageHtml();
		// Under load the rate limit queues that sync; its callback runs later under the portal's lock.
		object data = typeof(ChatFramePage).GetField("_clientdata", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(page);
		IAsyncResult sync = (IAsyncResult)data.GetType().GetField("syncing").GetValue(data);
		for (int i = 0; sync != null && !sync.IsCompleted && i < 100; i++)
			System.Threading.Thread.Sleep(50);
		lock (((ChatPlace)data.GetType().GetField("place").GetValue(data)).Portal) { }
		return page.GetMessageHtml();
	}

	[Fact]
	public void FramePageEncodesTheNamesOfUsersWhoHaveLeft()
	{
		ChatClient ann = new ChatClient("frame-ann"), ben = new ChatClient("<b>ben</b>", true), cy = new ChatClient("frame-cy");
		string place = ChatJobTests.NewLobby();
		Assert.Equal("READY", ann.Connect(place));
		Assert.Equal("READY", ben.Connect(place));
		Assert.Equal("READY", cy.Connect(place));
		ann.Sync();
		// A channel's message carries the extension argument where the page reads the target's name.
		ben.Sync(ChatClient.Msg("USER_MESSAGE", "hi", null, "frame-cy", "<b>cy</b>", "0"));
		ben.Disconnect();
		cy.Disconnect();
		string html = Frame(ann, Messages);
		Assert.Contains("<td>&lt;b&gt;ben&lt;/b&gt;</td>", html);
		Assert.Contains(" to &lt;b&gt;cy&lt;/b&gt;</td>", html);
	}

	[Fact]
	public void FramePageEncodesTheAvatarAndStatusOfAUser()
	{
		ChatClient ann = new ChatClient("frame-list"), ben = new ChatClient("frame-ben");
		string place = ChatJobTests.NewLobby();
		Assert.Equal("READY", ann.Connect(place));
		Assert.Equal("READY", ben.Connect(place));
		ben.Sync(ChatClient.Msg("USER_COMMAND", "PUBLICPROPERTY", "Avatar", "ben's.gif"), ChatClient.Msg("USER_COMMAND", "ONLINESTATUS", "<b>away</b>"));
		string html = Frame(ann, p => p.GetOnlineHtml());
		Assert.Contains("<img src='DrawAvatar.Ashx?Avatar=ben&#39;s.gif'", html);
		Assert.Contains("frame-ben (&lt;b&gt;away&lt;/b&gt;)", html);
	}

	[Fact]
	public void FramePageConnectsAgainWhenItsConnectionIsGone()
	{
		ChatClient ann = new ChatClient("frame-gone", true);
		Assert.Equal("READY", ann.Connect(ChatJobTests.NewLobby()));
		ann.Disconnect();
		// The page's sync answers NOCONNECTION; its next view connects again, which is refused here.
		Assert.Contains("Not Connected Yet", Frame(ann, Messages));
	}

	[Fact]
	public void SendFileDialogRefusesAMissingFileAndATypeNotAllowed()
	{
		// As an administrator, who may send while the portal's GlobalAllowSendFile is off; no type is allowed by default.
		CookieContainer admin = PageHttp.Logon("admin", "adminpass");
		string path = "DialogSendFile.aspx?PlaceName=GlobalChannel&MyGuid=" + Guid.NewGuid();
		Assert.Contains("<span id=\"result\">Please choose a file to send.</span>", PageHttp.Upload(path, admin, null, null));
		Assert.Contains("<span id=\"result\">File type not supported: txt</span>", PageHttp.Upload(path, admin, "a.txt", "hello"));
	}

	[Fact]
	public void SendFileDialogShowsTheErrorOfAPlaceNotStarted()
	{
		// A file without an extension passes the type check while no type is set.
		string path = "DialogSendFile.aspx?PlaceName=Q%26A&MyGuid=" + Guid.NewGuid();
		Assert.Contains("<span id=\"result\">Failed ! Invalid Place:Q&amp;A</span>", PageHttp.Upload(path, PageHttp.Logon("admin", "adminpass"), "notes", "hello"));
	}

	[Fact]
	public void SendFileImplPutsTheFileMessageIntoThePlace()
	{
		ChatClient ann = new ChatClient("file-ann", true);
		ChatClient ben = new ChatClient("file-ben", true);
		Assert.Equal("READY", ann.Connect("GlobalChannel"));
		Assert.Equal("READY", ben.Connect("GlobalChannel"));
		ben.Sync();
		string myguid = ann.Place.FindUser(ann.Identity.UniqueId).ObjectGuid.ToString();
		DialogSendFile.SendFileImpl(null, false, "GlobalChannel", myguid, null, "a.txt", "DownloadFile.ashx?date=2026-01-02&guid=g1&filename=a.txt", "text/plain", 5);
		ArrayList got = ChatClient.Find(ben.Sync(), "USER_MESSAGE");
		Assert.Single(got);
		Assert.Contains("href=\"DownloadFile.ashx?date=2026-01-02&amp;guid=g1&amp;filename=a.txt\">a.txt", ((string[])got[0])[4]);
		ann.Disconnect();
		ben.Disconnect();
	}

	[Fact]
	public void DownloadFileReturnsASavedFile()
	{
		// Saved as DialogSendFile and the support channels save it, in the copy of web/ that run/start.sh serves.
		string date = DateTime.Now.ToString("yyyy-MM-dd"), guid = Guid.NewGuid().ToString();
		string dir = "/tmp/zalrorio-" + (8080 + Ports.Offset) + "/web/ZalroRioSendFiles/" + date;
		Directory.CreateDirectory(dir);
		File.WriteAllText(Path.Combine(dir, guid + ".licx"), "file body");
		HttpWebResponse r = PageHttp.Send("DownloadFile.ashx?date=" + date + "&guid=" + guid + "&filename=notes.txt&mime=text/html", null);
		Assert.Equal("text/plain", r.ContentType);
		Assert.Contains("notes.txt", r.Headers["Content-Disposition"]);
		Assert.Equal("file body", PageHttp.Text(r));
	}

	[Fact]
	public void AdminPageSendsAnAnonymousVisitorToTheLoginUrl()
	{
		HttpWebResponse r = PageHttp.Send("ChatAdmin.aspx", null);
		r.Close();
		Assert.Equal(HttpStatusCode.Found, r.StatusCode);
		Assert.EndsWith("login.aspx", r.Headers["Location"]);
	}

	[Fact]
	public void AdminPageForbidsAUserWhoIsNoAdministrator()
	{
		HttpWebResponse r = PageHttp.Send("ChatAdmin.aspx", PageHttp.Logon("user", "userpass"));
		r.Close();
		Assert.Equal(HttpStatusCode.Forbidden, r.StatusCode);
	}

	[Fact]
	public void AdminPageReplacesResourceKeysForAnAdministrator()
	{
		string html = PageHttp.Text(PageHttp.Send("ChatAdmin.aspx", PageHttp.Logon("admin", "adminpass")));
		Assert.Contains("<h1>Administration</h1>", html);
		Assert.DoesNotContain("[[", html);
	}

	[Fact]
	public void ResourceContextShowsAnUnknownKeyInBraces()
	{
		// ResourceContext takes the strings of the started ChatSystem and the response of the current HttpContext.
		Assert.NotNull(InProcess.Portal);
		InProcess.InRequest("", "", null, c =>
		{
			ResourceContext rc = new ResourceContext(new HtmlTextWriter(TextWriter.Null), new System.Globalization.CultureInfo("en-US"));
			Assert.Equal("Administration {UI_NoSuchKey}", rc.ReplaseWithResource("[[UI_AdminConsole]] [[UI_NoSuchKey]]"));
		});
	}

	[Fact]
	public void CrossDomainScriptAnswersVisitWithItsStatus()
	{
		string js = PageHttp.Text(PageHttp.Send("ChatCrossDomainScript.aspx?Type=VISIT&Name=script-carol", null));
		Assert.Contains("type: \"VISIT\"", js);
		Assert.Contains("status: \"READY\"", js);
	}
}
