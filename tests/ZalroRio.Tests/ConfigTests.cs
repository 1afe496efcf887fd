/*
 * Builds Config objects from XML through SectionHandler and chains a child section onto a parent.
 * The tests check how URL patterns and the enable flag carry over, and that a Url element without
 * a pattern throws ConfigurationException.
 */
using System.Configuration;
using System.Xml;
using Xunit;
using ZalroRio.Configuration;

public class ConfigTests
{
	static Config Create(Config parent, string xml)
	{
		XmlDocument doc = new XmlDocument();
		doc.LoadXml(xml);
		return (Config)new SectionHandler().Create(parent, null, doc.DocumentElement);
	}

	[Fact]
	public void ChildSectionAddsToParentPatterns()
	{
		Config parent = Create(null, "<EasyHttpZipModule><Url pattern='\\.aspx$'/></EasyHttpZipModule>");
		Config child = Create(parent, "<EasyHttpZipModule><Url pattern='\\.js$'/></EasyHttpZipModule>");
		// The child's patterns follow the parent's without changing them, and the .js pattern
		// matches an upper-case ".JS", so matching ignores case.
		Assert.Single(parent.UrlPatterns);
		Assert.Equal(2, child.UrlPatterns.Length);
		Assert.Equal("\\.aspx$", child.UrlPatterns[0].ToString());
		Assert.Matches(child.UrlPatterns[1], "/Chat/Script.JS");
	}

	[Fact]
	public void EnableFalseDisablesAndChildInheritsIt()
	{
		Config parent = Create(null, "<EasyHttpZipModule enable='false'/>");
		Assert.False(parent.Enable);
		Assert.False(Create(parent, "<EasyHttpZipModule/>").Enable);
	}

	[Fact]
	public void UrlWithoutPatternThrows()
	{
		Assert.Throws<ConfigurationException>(() => Create(null, "<EasyHttpZipModule><Url/></EasyHttpZipModule>"));
	}
}
