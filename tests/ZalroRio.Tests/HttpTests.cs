/*
 * Tests the running program over HTTP. SupportHttp wraps PageHttp: it sends a form body to a path
 * and returns the response text and the status code. Service also parses the XML answer of a
 * SupportService.asmx method and returns the text of its root element. The tests call
 * ChatAjax.ashx and SupportService.asmx. A successful SupportLogin stores its cookie in the
 * CookieContainer passed to it, and later calls count as logged on only when they pass the same
 * container.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using Xunit;

/// <summary>
/// Form posts and gets to the started program (8080), cookies kept in the given container.
/// </summary>
static class SupportHttp
{
	public static string Send(string path, string form, CookieContainer cookies, out int status)
	{
		// A null form sends no body, so PageHttp makes a GET. Any non-null form, even an empty
		// one, is UTF-8 encoded and sent as a POST.
		HttpWebResponse res = PageHttp.Send(path, cookies, "application/x-www-form-urlencoded", form == null ? null : Encoding.UTF8.GetBytes(form));
		status = (int)res.StatusCode;
		return PageHttp.Text(res);
	}

	/// <summary>
	/// This overload discards the status. With cookies left null, PageHttp uses a fresh container,
	/// so the request carries no logon.
	/// </summary>
	public static string Send(string path, string form, CookieContainer cookies = null)
	{
		int status;
		return Send(path, form, cookies, out status);
	}

	/// <summary>
	/// The returned value of a SupportService.asmx method called by HTTP POST.
	/// </summary>
	public static string Service(string method, string form, CookieContainer cookies = null)
	{
		XmlDocument doc = new XmlDocument();
		doc.LoadXml(Send("SupportService.asmx/" + method, form, cookies));
		// The method's return value is the root element's InnerText, so numbers and booleans come
		// back as text, for example "0" or "true".
		return doc.DocumentElement.InnerText;
	}
}

public class HttpTests
{
	[Fact]
	public void ConnectIsRefusedByTheLicence()
	{
		XmlDocument doc = new XmlDocument();
		// A ChatAjax answer reports its outcome in the ReturnCode and ServerMessage attributes of
		// the root element.
		doc.LoadXml(SupportHttp.Send("ChatAjax.ashx", "METHOD=CONNECT&PLACE=GlobalChannel&ARGCOUNT=0&NVCCOUNT=0"));
		Assert.Equal("ERROR", doc.DocumentElement.GetAttribute("ReturnCode"));
		Assert.Equal("License file not found", doc.DocumentElement.GetAttribute("ServerMessage"));
	}

	[Fact]
	public void SyncDataAnswersOneResponse()
	{
		XmlDocument doc = new XmlDocument();
		doc.LoadXml(SupportHttp.Send("ChatAjax.ashx", "METHOD=SYNCDATA&PLACE=GlobalChannel&ARGCOUNT=0&NVCCOUNT=0"));
		Assert.Equal("Argument null:ConnectionId", doc.DocumentElement.GetAttribute("ServerMessage"));
	}

	[Fact]
	public void RequestWithoutPlaceAnswersAnError()
	{
		int status;
		// Without PLACE the handler answers status 500 with a plain-text body instead of XML, so
		// the raw body is compared.
		string body = SupportHttp.Send("ChatAjax.ashx", "METHOD=CONNECT&ARGCOUNT=0&NVCCOUNT=0", null, out status);
		Assert.Equal(500, status);
		Assert.Equal("error Invalid Request!", body);
	}

	[Fact]
	public void PartialMessengerAndOpenContactNeedALogon()
	{
		Assert.Equal("NEEDLOGIN", SupportHttp.Send("ChatAjax.ashx", "METHOD=PARTIALMESSENGER"));
		Assert.Equal("NEEDLOGIN", SupportHttp.Send("ChatAjax.ashx", "METHOD=OPENCONTACT&CONTACT=admin"));
		CookieContainer cookies = new CookieContainer();
		// SupportLogin answers "0" on success and stores the logon cookie in cookies. The two
		// requests below succeed only because they send that cookie.
		Assert.Equal("0", SupportHttp.Service("SupportLogin", "loginName=user&password=userpass", cookies));
		Assert.StartsWith("ACTIVE:{OfflineMsgCount:", SupportHttp.Send("ChatAjax.ashx", "METHOD=PARTIALMESSENGER", cookies));
		int status;
		Assert.Equal("", SupportHttp.Send("ChatAjax.ashx", "METHOD=OPENCONTACT&CONTACT=admin", cookies, out status));
		Assert.Equal(200, status);
	}

	[Fact]
	public void SupportServiceLogsOn()
	{
		Assert.Equal("Hello World", SupportHttp.Service("HelloWorld", ""));
		Assert.InRange(DateTime.Parse(SupportHttp.Service("GetServerTime", "")), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
		// A wrong password answers "3". A login name of "+" answers "2"; form decoding reads "+"
		// as a single space.
		Assert.Equal("3", SupportHttp.Service("SupportLogin", "loginName=user&password=wrong"));
		Assert.Equal("2", SupportHttp.Service("SupportLogin", "loginName=+&password=userpass"));
		CookieContainer cookies = new CookieContainer();
		Assert.Equal("0", SupportHttp.Service("SupportLogin", "loginName=user&password=userpass", cookies));
		Assert.Equal("true", SupportHttp.Service("SupportIsLogon", "", cookies));
		// The same call without the cookie answers "false", so being logged on depends on the
		// cookie.
		Assert.Equal("false", SupportHttp.Service("SupportIsLogon", ""));
	}
}
