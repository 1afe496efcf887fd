/*
 * Feeds HTML through SafeHtmlWriter with an HtmlSkipFilter sink, as Sanitize sets it up, and
 * compares the exact output text, including the stray spaces left where attributes were removed.
 */
using System.Collections;
using System.IO;
using Xunit;
using ZalroRio;

public class HtmlSanitizerTests
{
	// As ChatPlace.CheckMessage drives it.
	static string Sanitize(string html)
	{
		SafeHtmlWriter convertor = new SafeHtmlWriter();
		convertor.Sinks.Add(new HtmlSkipFilter());
		convertor.SanitizeHtml(html);
		return convertor.ToString();
	}

	[Fact]
	public void ScriptFramesAndObjectsAreDroppedWithTheirContent()
	{
		Assert.Equal("<b >hi</b>", Sanitize("<b>hi</b><script>alert(1)</script><iframe src='x'>in</iframe><object>o</object><embed src='e'><meta http-equiv='refresh'>"));
	}

	[Fact]
	public void EventAttributesAndScriptUrlsAreDropped()
	{
		// A link whose href is dropped still gets target='_blank', and each removed attribute
		// leaves its surrounding spaces behind.
		Assert.Equal("<a  target='_blank'    title=\"t\">go</a>", Sanitize("<a href=\"javascript:alert(1)\" onclick=\"x()\" title=\"t\">go</a>"));
		Assert.Equal("<div    class=\"c\">d</div>", Sanitize("<div style='width:expression(alert(1))' id='i' class='c'>d</div>"));
	}

	[Fact]
	public void UrlsAndStylesAreCheckedAsTheBrowserReadsThem()
	{
		// A newline inside the scheme, or a data: URL, is judged as the browser would read it, so
		// the href is dropped here too.
		Assert.Equal("<a  target='_blank'  >go</a>", Sanitize("<a href=\"javas\ncript:void(0)\">go</a>"));
		Assert.Equal("<a  target='_blank'  >go</a>", Sanitize("<a href=\"data:text/plain,hi\">go</a>"));
		Assert.Equal("<div  >d</div>", Sanitize("<div style='color:\\72 ed'>d</div>"));
	}

	[Fact]
	public void HtmlAndBodyAreUnwrapped()
	{
		Assert.Equal("<p >para</p>", Sanitize("<html><head><title>T</title></head><body><p>para</p></body></html>"));
	}

	[Fact]
	public void ListItemOutsideAListIsKept()
	{
		Assert.Equal("<li >one</li>", Sanitize("<li>one</li>"));
	}

	[Fact]
	public void CDataKeepsItsLessThanSign()
	{
		Assert.Equal("1 &lt; 2!", Sanitize("<![CDATA[1 < 2]]>!"));
	}

	[Fact]
	public void XmlDeclarationIsDropped()
	{
		Assert.Equal("<b >x</b>", Sanitize("<?xml version=\"1.0\"?><b>x</b>"));
	}

	[Fact]
	public void TextIsEncoded()
	{
		Assert.Equal("a &lt; b &amp; c &gt; &quot;d&quot;", Sanitize("a < b & c > \"d\""));
	}

	[Fact]
	public void EmoticonImageBecomesItsMeaning()
	{
		// An image with a meaning attribute is replaced by that attribute's text.
		Assert.Equal("hi :)", Sanitize("hi <img src='s.gif' meaning=':)'>"));
	}

	[Fact]
	public void SanitizeHtmlReturnsTheMarkupItWrites()
	{
		// With no sink added, SanitizeHtml itself returns the written markup, and an entity in the
		// input stays encoded only once.
		Assert.Equal("<b >a &amp; b</b>", new SafeHtmlWriter().SanitizeHtml("<b>a &amp; b</b>"));
	}
}
