/*
 * Default sink whose hooks pass every element, attribute and text through unchanged; subclasses
 * override them to skip or rewrite nodes.
 */
using System.Xml;

internal class HtmlSinkBase
{
	public virtual void HandleElement(System.Xml.XmlElement element,out ZalroRio.ElementSkipMode skipmode)
	{
		skipmode=ZalroRio.ElementSkipMode.SkipNone;
	}
	public virtual void HandleAttribute(XmlAttribute node,out bool bskip)
	{
		bskip=false;
	}
	public virtual string HandleText(string text)
	{
		return text;
	}
}
