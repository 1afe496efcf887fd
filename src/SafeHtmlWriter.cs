/*
 * Rebuilds HTML from a string in a restricted form: the source is parsed under a wrapper root of
 * an XmlDocument, and the tree is walked recursively and written into this writer's own buffer.
 * Each element, attribute and text first passes through the sinks in list order. Built-in rules
 * then drop event handlers, id, name, script or data URLs and risky style values. Text is
 * HTML-encoded, and other node types appear as a bracketed type name. Output accumulates, and
 * ToString returns all of it.
 */
using System;
using System.IO;
using System.Collections;
using System.Xml;
using System.Web;

using ZalroRio;

internal class SafeHtmlWriter : StringWriter
{
	public SafeHtmlWriter()
	{
	}
	ArrayList sinks;
	public ArrayList Sinks
	{
		get
		{
			if(sinks==null)
				sinks=new ArrayList();
			return sinks;
		}
	}
	
	internal string SanitizeHtml(string source_html)
	{
		if(source_html==null||source_html=="")
			return "";
			
		XmlDocument doc=new XmlDocument();
		// the v: and o: namespaces are declared so that prefixed vml/office attributes can be added to the document
		doc.LoadXml("<xml xmlns:v='urn:schemas-microsoft-com:vml' xmlns:o='urn:schemas-microsoft-com:office:office' xmlns:V='urn:schemas-microsoft-com:vml' xmlns:O='urn:schemas-microsoft-com:office:office'></xml>");
		SafeHtmlParser.ParseHtml(doc.DocumentElement,source_html);
		this.WriteNodes(doc.DocumentElement.ChildNodes);
		return this.ToString();
	}
	
	// conform XSLT
	public void WriteNodes(XmlNodeList nodes)
	{
		foreach(XmlNode node in nodes)
			WriteNode(node);
	}
	public void WriteNode(XmlNode node)
	{
		switch(node.NodeType)
		{
			case XmlNodeType.CDATA:
			case XmlNodeType.Text:
				WriteText(node.InnerText);
				break;
			case XmlNodeType.Element:
				WriteElement((XmlElement)node);
				break;
			default:
				this.Write("["+node.NodeType.ToString()+"]");
				break;
		}
	}

	public void WriteText(string text)
	{
		foreach(HtmlSinkBase x in Sinks)
		{			
			// A sink that returns null suppresses this text entirely, and later sinks are not
			// called.
			text=x.HandleText(text);
			if(text==null)
				return;
		}
		this.Write(HttpUtility.HtmlEncode(text));
	}

	public void WriteElement(XmlElement element)
	{
		ElementSkipMode skipmode=ElementSkipMode.SkipNone;
		// Element handled
		foreach(HtmlSinkBase x in Sinks)
		{
			// Each sink overwrites skipmode. SkipChildNodes empties the element and lets the
			// remaining sinks run, while SkipAll and SkipElement end the loop.
			x.HandleElement(element,out skipmode);

			switch(skipmode)
			{
				case ElementSkipMode.SkipAll:
					return;
				case ElementSkipMode.SkipChildNodes:
					while(element.ChildNodes.Count>0)
						element.RemoveChild(element.ChildNodes[0]);
					break;
				case ElementSkipMode.SkipElement:
					WriteNodes(element.ChildNodes);
					return;
			}
		}


		string Name=element.Name.ToLower();

		this.Write("<");
		this.Write(element.Name);
		this.Write(" ");
		// Links always get target='_blank', written before the element's own attributes.
		if(Name=="a"||Name=="area")
			this.Write(" target='_blank' ");
		foreach(XmlAttribute attr in element.Attributes)
		{
			this.Write(" ");
			WriteAttribute(attr);
		}

		// br and hr are written self-closing, and any children they have are not written.
		if(Name=="br" || Name=="hr")
		{
			this.Write(" />");
			return;
		}
		this.Write(">");
		WriteNodes(element.ChildNodes);
		this.Write("</");
		this.Write(element.Name);
		this.Write(">");
	}
	
	public void WriteAttribute(XmlAttribute attr)
	{
		// Attribute handled
		bool skip;
		foreach(HtmlSinkBase x in Sinks)
		{
			x.HandleAttribute(attr,out skip);
			if(skip)
				return;
		}


		string Name=attr.Name.ToLower();
		
		if(Name.StartsWith("on"))
			return;
		if(Name=="id" || Name=="name")
			return;

		// the value as a browser may read it, without the control characters and spaces it skips in a url
		string Value=System.Text.RegularExpressions.Regex.Replace(attr.Value.ToLower(),"[\\x00-\\x20]","");
		// Because the characters are stripped first, "java\tscript:" still contains "script:" and
		// is dropped.
		if(Value.IndexOf("script:")!=-1 || Value.StartsWith("data:"))
			return;
		// css escapes and comments would hide a word from the check
		if(Name=="style" && (Value.IndexOf("expression")!=-1 || Value.IndexOf("\\")!=-1 || Value.IndexOf("/*")!=-1))
			return;
		this.Write(attr.OuterXml);
	}
}
