/*
 * Decides for each element, by its lowercase local name, how much of it is written. Scripts,
 * frames, embedded objects and head-only tags are dropped with all their content, while html,
 * head, body and form lose just their own tags and keep their children. Any other name passes
 * unchanged.
 */
using System;
using ZalroRio;
using System.Xml;
using System.Web;

internal class HtmlSkipFilter : HtmlSinkBase
{
	static System.Collections.Hashtable Tags;
	static HtmlSkipFilter()
	{
		Tags=new System.Collections.Hashtable();
		Tags.Add("title",	"All");
		Tags.Add("base",	"All");
		Tags.Add("meta",	"All");
		Tags.Add("link",	"All");
		Tags.Add("script",	"All");
		Tags.Add("bgsound",	"All");

		Tags.Add("applet",	"All");
		Tags.Add("object",	"All");
		Tags.Add("embed",	"All");
		Tags.Add("iframe",	"All");
		Tags.Add("frameset",	"All");
		Tags.Add("frame",	"All");
		
		Tags.Add("html",	"Element");
		Tags.Add("head",	"Element");
		Tags.Add("body",	"Element");
		Tags.Add("form",	"Element");
	}

	public override void HandleElement(XmlElement element,out ElementSkipMode skipmode)
	{
		string name=element.LocalName.ToLower();
		string mode=(string)Tags[name];
		if(mode=="All")
		{
			skipmode=ElementSkipMode.SkipAll;
			return;
		}
		if(mode=="Element")
		{
			skipmode=ElementSkipMode.SkipElement;
			return;
		}
		// 表情元素img meaning属性的处理
		if(name=="img" && element.GetAttribute("meaning")!="")
		{
			// The text is appended as a child and SkipElement is returned, so the writer emits
			// only the children and the meaning text takes the place of the image.
			element.AppendChild (element.OwnerDocument.CreateTextNode(element.GetAttribute("meaning")));
			skipmode=ElementSkipMode.SkipElement;
			return;
		}

		skipmode=ElementSkipMode.SkipNone;
	}
}
