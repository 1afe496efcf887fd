using System;
using System.Text;
using System.Xml;

namespace ZalroRio
{
	public class SafeHtmlParser
	{
        private const string htmlEmptyTags = ",LINK,META,BASE,BGSOUND,BR,HR,INPUT,PARAM,IMG,AREA,";
        private const string htmlBlockTags = ",IFRAME,A,P,DIV,OBJECT,ADDRESS,BIG,BLOCKQUOTE,B,CAPTION,CENTER,CITE,CODE,\r\n\t\t\t\t\t\t\t\t\t,DD,DFN,DIR,DL,DT,EM,FONT,FORM,H1,H2,H3,H4,H5,H6,HEAD,HTML,I,LI,MAP,MENU,OL,OPTION,\r\n\t\t\t\t\t\t\t\t\t,PRE,SELECT,SMALL,STRIKE,STRONG,SUB,SUP,TABLE,TD,TEXTAREA,TH,TITLE,TR,TT,U,";

		private XmlDocument document;
		private XmlElement rootElement;
		private string xml;
		private string xmlLowercase;
		private int xmlLength;
		private int parserPosition;
		
		public static void ParseHtml(XmlElement element, string xmlstring)
		{
			if (element == null)
				throw new ArgumentNullException("element");
			if (xmlstring == null)
				throw new ArgumentNullException("xmlstring");

			SafeHtmlParser parser = new SafeHtmlParser();
			parser.document = element.OwnerDocument;
			parser.rootElement = element;
			parser.xml = xmlstring;

			// Parser is case-insensitive, so to make things easier
			// we'll create lowercase copy of the buffer
			parser.xmlLowercase = xmlstring.ToLower();

			parser.xmlLength = xmlstring.Length;
			parser.parserPosition = 0;

			while (true) {
				XmlElement parent = element;
				parser.Parse(ref parent);
				if (parser.parserPosition >= parser.xmlLength)
					break;

				parser.HandleCloseTag();
			}
		}

		private SafeHtmlParser()
		{
		}

		private XmlElement ElementFactory(string name)
		{
			name = name.ToLower();
			try {
				if (name.IndexOf(":") == -1) {
					return document.CreateElement(name);
				} else {
					// Split off the prefix; further colons in the local name are replaced.
					string[] pieces = name.Split(new Char[] {':'}, 2);
					string prefix = pieces[0];
					string localName = pieces[1];
					localName = localName.Replace(':', '-');
					if (localName == "") {
						return document.CreateElement(prefix);
					}
					if (prefix == "") {
						return document.CreateElement(localName);
					}
					return document.CreateElement(prefix, localName, "http://unknownprefix/" + prefix);
				}
			} catch {
			}
			return document.CreateElement("error");
		}

		/// <summary>
		/// Handle old-style SGML close tags by closing the current element
		/// when we see its closing tag. E.g. assuming we've just created a
		/// &lt;P> element and added a text node; now we see a &lt;/P> and
		/// notice that it alters the current open context, so we just move
		/// the context up a level.
		/// </summary>
		private void HandleCloseTag()
		{
			// Check if this is a bogus closing tag.
			if (parserPosition+1 > xmlLength) {
				// Malformed text - stop parsing
				return;
			}

			// Referring to a closing tag?
			if (xml[parserPosition] != '<') {
				// No
				return;
			}
			if (xml[parserPosition+1] != '/') {
				// No
				return;
			}

			parserPosition += 2;
			string name = ElementNameScout();
			if (name != null) {
				parserPosition += name.Length;

				SkipWhitespace();

				// Is it terminated by a '>' character?
				if (parserPosition < xmlLength && xml[parserPosition] == '>') {
					// Yup, gobble it up
					parserPosition++;
				}
			}
		}

		private void HandleCloseTag(string expectedName)
		{
			// Check if this is a bogus closing tag.
			if (parserPosition+1 > xmlLength) {
				// Malformed text - stop parsing
				return;
			}

			// Referring to a closing tag?
			if (xml[parserPosition] != '<') {
				// No
				return;
			}
			if (xml[parserPosition+1] != '/') {
				// No
				return;
			}

			// Remember where we are in case this isn't our closing tag.
			int initial = parserPosition;
			
			parserPosition += 2;
			string name = ElementNameScout();
			if (name != null) {
				parserPosition += name.Length;

				SkipWhitespace();

				// Is it terminated by a '>' character?
				if (parserPosition < xmlLength && xml[parserPosition] == '>') {
					// Yup, gobble it up
					parserPosition++;
				}
			}

			// Is it the closing tag we expected?
			if (name != null && string.Compare(name, expectedName, true) == 0) {
				// Yes - keep it consumed.
				return;
			}
			parserPosition = initial;
		}

		/// <summary>
		/// Parse text of document until we see the first element, at which
		/// point we return.
		/// </summary>
		private void Parse(ref XmlElement currentNode)
		{
			int xmlLength = this.xmlLength;		// faster

			while (parserPosition < xmlLength) {
				if (xml[parserPosition] == '<') {
					// Better be another element
					
					// We should see if this is a closing tag (</foo>), and
					// discard it if so.
					if (parserPosition+1 < xmlLength && xml[parserPosition+1] == '/') {
						// It is a closing tag.
						
						// We're done - move context up a level (or more) if appropriate
						return;
					}
					ParseElement(ref currentNode);
				} else {
					// Any whitespace that belongs to a text node, so we'll
					// desire it to be there:
					string whitespace = SkipWhitespace();
					
					// Now look at any text between tags.
					string text = TextScout();

					if (text == null) {
						if (whitespace == null) {
							// Neither whitespace nor text node, so just eat
							// the character and pretend it didn't happen.
							parserPosition++;
						}
						continue;
					}
					parserPosition += text.Length;

					currentNode.AppendChild(document.CreateTextNode(whitespace+DecodeSgmlText(text)));
				}
			}
		}

		/// <summary>
		/// Parse an element (in the XML sense, not the SGML sense) at the
		/// current parser position.
		/// </summary>
		private void ParseElement(ref XmlElement currentNode)
		{
			int xmlLength = this.xmlLength;		// faster

			parserPosition++;

			string currentNodeName = currentNode.LocalName.ToUpper();

			if (parserPosition < xmlLength) {
				if (xml[parserPosition] == '!') {
					parserPosition++;
					ParseComment(currentNode);
					return;
				}

				if (xml[parserPosition] == '?') {
					parserPosition++;
					ParseProcessingInstruction(currentNode);
					return;
				}

				// Step 1. Parse name...
				string name = ElementNameScout();
				if (name != null) {
					// We detect this case in various circumstances, such as <TR>text<TR>
					bool popOut = false;
					switch (name.ToUpper()) {
						case "TR":
							if (currentNodeName != "TABLE" &&
								currentNodeName != "TBODY" &&
								currentNodeName != "THEAD" &&
								currentNodeName != "TFOOT") {
								popOut = true;
							}
							break;
						case "TD":
						case "TH":
							if (currentNodeName != "TR" &&
								currentNodeName != "TABLE" &&
								currentNodeName != "TBODY" &&
								currentNodeName != "THEAD" &&
								currentNodeName != "TFOOT") {
								popOut = true;
							}
							break;
						case "LI":
							if (currentNodeName != "UL" &&
								currentNodeName != "OL" &&
								currentNodeName != "DIR" &&
								currentNodeName != "MENU") {
								popOut = true;
							}
							break;
					}
					if (popOut && currentNode != rootElement) {
						parserPosition--;
						currentNode = (XmlElement)currentNode.ParentNode;
						return;
					}

					parserPosition += name.Length;

					// Step 2. Create the element and add it to the doc tree.
					XmlElement element = ElementFactory(name);
					string upperName = element.LocalName.ToUpper();
					currentNode.AppendChild(element);

					// Step 3. Parse attributes, if any.
					ParseAttributes(element);

					if (parserPosition >= xmlLength)
						return;

					// Step 4. Parse the > at the end of the start of the 
					// element.
					char ch = xml[parserPosition];
					if (ch == '/') {
						parserPosition++;

						// Self-closed element: discard the '/' and the '>'.
						if (parserPosition < xmlLength && xml[parserPosition] == '>')
							parserPosition++;

						return;
					} else if (ch == '>') {
						parserPosition++;
					}

					if (parserPosition >= xmlLength) {
						return;
					}

					// Some elements, such as <META>, do not have a closing tag
					// in HTML (though they do in XML).
					if (htmlEmptyTags.IndexOf("," + upperName + ",") != -1)
						return;

					// The <script> element would mess up the parser, so its
					// content is read as literal text.

					if (upperName == "SCRIPT") {
						// Read until </script> as literal text.
						int nextTag = xmlLowercase.IndexOf("</script", parserPosition);
						string text;
						if (nextTag == -1) {
							text = ReadRestAsLiteralText();
						} else if (nextTag == parserPosition) {
							text = "";
						} else {
							text = xml.Substring(parserPosition, nextTag-parserPosition);
							parserPosition = nextTag;
						}
						// Now strip off any /*<![CDATA[*/ and /*]]>*/ markers:
						text = text.Replace("/*<![CDATA[*/", "");
						text = text.Replace("/*]]>*/", "");
						text = text.Trim();
						text = text.Replace("]]>", "]]&gt;");
						
						element.AppendChild(document.CreateTextNode("/*"));
						element.AppendChild(document.CreateCDataSection("*/\r\n" + text + "\r\n/*"));
						element.AppendChild(document.CreateTextNode("*/"));
					} else {
						Parse(ref element);
						if (htmlBlockTags.IndexOf("," + upperName + ",") != -1 && element.ChildNodes.Count == 0) {
							// Keep an empty text node so the block element
							// is not collapsed
							element.AppendChild(document.CreateTextNode(""));
						}
					}

					HandleCloseTag(name);
					return;
				}
			}
			currentNode.AppendChild(document.CreateTextNode("<"));
		}

		private void ParseAttribute(XmlElement elt, string name, string value)
		{
			// <foo
			//		lp:bar="..."
			//		:baz="..."
			//		alt="..."
			//		value="..."

			name = name.ToLower();

			if (name.IndexOf(':') == -1) {
				elt.SetAttribute(name, value);
			} else {
				string[] pieces = name.Split(new Char[] {':'}, 2);
			    string prefix = pieces[0];
			    string lname = pieces[1];

				// If no prefix, just assume it's an attribute
				if (prefix == "") {
					elt.SetAttribute(lname, value);
				} else if (lname == "") {
					elt.SetAttribute(prefix, value);
				} else {
					elt.SetAttribute(lname, value);
				}
			}
		}

		/// <summary>
		/// Parse an unquoted value up to the next whitespace or '>'.
		/// </summary>
		private string ParseTextUntilWhitespace()
		{
			int xmlLength = this.xmlLength;		// faster

			// walk while not whitespace until we see a character which is 
			// whitespace, the end of a tag, or the end of the document
			int start = parserPosition;
			while (parserPosition < xmlLength) {
				char ch = xml[parserPosition];
				if (ch == '>' || char.IsWhiteSpace(ch))
					break;
				parserPosition++;
			}
			// If there is no chance to continue then return null
			if (start == parserPosition)
				return null;
			// test complete, return text read
			return xml.Substring(start, parserPosition-start);
		}

		/// <summary>
		/// Parse an element attribute.
		/// </summary>
		/// <remarks>
		/// &lt;foo bar="baz" roz="tru" />
		/// </remarks>
		private void ParseAttributes(XmlElement element)
		{
			while (parserPosition < xmlLength) {
				SkipWhitespace();
				
				string key = ElementNameScout();

				// no point parsing a value if we have no name
				if (key == null)
					return;

				parserPosition += key.Length;

				SkipWhitespace();
				
				// OK, if we see an '=' here, we should parse the value. Otherwise,
				// we can literally actually just assume it is a boolean flag
				// (e.g. CHECK) and skip it.

				// Could be that we are at the end of the document... eh?
				if (parserPosition >= xmlLength)
				{
					ParseAttribute(element, key, key);
					return;
				}

				// Found an '=' - eat it and attempt to look for attribute value
				if (xml[parserPosition] == '=') {
					parserPosition++;
					SkipWhitespace();
					
					// Could be that we are at the end of the document... eh?
					if (parserPosition >= xmlLength)
					{
						ParseAttribute(element, key, key);
						return;
					}
					
					char c = xml[parserPosition];
					string value;
					if (c == '\"' || c == '\'') {
						parserPosition++;
						value = ParseTextToString(new Char[] {'>',c});
						if (parserPosition < xmlLength && xml[parserPosition] == c)
							parserPosition++;
					} else if (c == '>') {
						// Apparently it's just an attribute name (like CHECKED) - no value
						value = null;
					} else {
						value = ParseTextUntilWhitespace();
					}
					if (value == null) {
						value = "";
					} else {
						value = DecodeSgmlText(value);
					}
					ParseAttribute(element, key, value);
				}
			}
		}
		
		private void ParseComment(XmlElement root)
		{
			// CDATA section?
			if (String.Compare(xml, parserPosition, "[CDATA[", 0, 7, true) == 0) {
				parserPosition += 7;

				root.AppendChild(document.CreateCDataSection(ParseTextToString("]]>")));
				return;
			}

			// We're looking for '--'
			if (String.Compare(xml, parserPosition, "--", 0, 2, true) == 0) {
				parserPosition += 2;

				string text = ParseTextToString("-->");
				if (text.IndexOf("--") != -1) {
					// XML doesn't allow "--" in a comment; change it to "- -".
					text = text.Replace("--", "- -");
				}
				if (text.StartsWith("-") || text.EndsWith("-")) {
					text = " " + text + " ";
				}

				root.AppendChild(document.CreateComment(text));
				return;
			}

			string docTypeName = ElementNameScout();
			if (docTypeName != null) {
				parserPosition += docTypeName.Length;

				try {
					root.AppendChild(this.document.CreateDocumentType(docTypeName, null, null, ParseTextToEnd('>')));
				} catch {
					// In case it's a bogus document type element name
				}
				return;
			}
			
			// Ooops, just text
			root.AppendChild(this.document.CreateTextNode("<!"));
		}

		private void ParseProcessingInstruction(XmlElement root)
		{
			// Get target
			string target = ElementNameScout();
			if (target != null) {
				parserPosition += target.Length;

				// eat it, up to its '>'
				ParseTextToString('>');
				return;
			}

			root.AppendChild(document.CreateTextNode("<?"));
		}

		private string ReadRestAsLiteralText()
		{
			int xmlLength = this.xmlLength;		// faster
			if (parserPosition < xmlLength) {
				string text = xml.Substring(parserPosition);
				parserPosition = xmlLength;
				return text;
			}
			return "";
		}

		private string ParseTextToString(char expectedEnding)
		{
			int xmlLength = this.xmlLength;		// faster

			if (parserPosition < xmlLength) {
				int index = xml.IndexOf(expectedEnding, parserPosition);
				if (index == -1) {
					return ReadRestAsLiteralText();
				}
				string text = xml.Substring(parserPosition, index-parserPosition);
				parserPosition = index+1;
				return text;
			}
			return "";
		}

		private string ParseTextToString(string expectedToken)
		{
			int xmlLength = this.xmlLength;		// faster

			if (parserPosition < xmlLength) {
				int index = xml.IndexOf(expectedToken, parserPosition);
				if (index == -1) {
					return ParseTextToEnd();
				}
				string text = xml.Substring(parserPosition, index-parserPosition);
				parserPosition = index + expectedToken.Length;
				return text;
			}
			return "";
		}

		private string ParseTextToString(params char[] expectedEndings)
		{
			int xmlLength = this.xmlLength;		// faster

			if (parserPosition < xmlLength) {
				int index = xml.IndexOfAny(expectedEndings, parserPosition);
				if (index == -1) {
					return ParseTextToEnd();
				}
				// Special case - this may actually be part of an attribute
				// (or whatever) that was improperly encoded, e.g.:
				//		<a href="foo <foo>">
				// which shouldn't have <foo> parsed as part of the value.
				// Look for '<' that occurs before index:
				int badNested = xml.IndexOf('<', parserPosition, index-parserPosition);
				if (badNested != -1) {
					index = badNested;
				}
				string text = xml.Substring(parserPosition, index-parserPosition);
				parserPosition = index+1;
				return text;
			}
			return "";
		}

		private string ParseTextToEnd(char expectedEnding)
		{
			int xmlLength = this.xmlLength;		// faster

			if (parserPosition < xmlLength) {
				int index = xml.IndexOf(expectedEnding, parserPosition);
				if (index == -1) {
					return ParseTextToEnd();
				}
				// Special case - this may actually be part of an attribute
				// (or whatever) that was improperly encoded, e.g.:
				//		<a href="foo <foo>">
				// which shouldn't have <foo> parsed as part of the value.
				// Look for '<' that occurs before index:
				int badNested = xml.IndexOf('<', parserPosition, index-parserPosition);
				if (badNested != -1) {
					index = badNested;
				}
				string text = xml.Substring(parserPosition, index-parserPosition);
				parserPosition = index+1;
				return text;
			}
			return "";
		}

		private string ParseTextToEnd(string expectedToken)
		{
			int xmlLength = this.xmlLength;		// faster

			if (parserPosition < xmlLength) {
				int index = xml.IndexOf(expectedToken, parserPosition);
				if (index == -1) {
					return ParseTextToEnd();
				}
				// Stop early at a '<' that occurs before the token.
				int badNested = xml.IndexOf('<', parserPosition, index-parserPosition);
				if (badNested != -1) {
					index = badNested;
				}
				string text = xml.Substring(parserPosition, index-parserPosition);
				parserPosition = index + expectedToken.Length;
				return text;
			}
			return "";
		}
		
		private string ParseTextToEnd()
		{
			int xmlLength = this.xmlLength;		// faster

			if (parserPosition < xmlLength)
			{
				// If the current element is empty, we don't want to parse to end
				if (xml[parserPosition] == '<')
					return "";
				
				int index = xml.IndexOf('<', parserPosition);
				if (index != -1) {
					// Even if we got a '<', maybe it's just text (without
					// the closing tag).
					string text = xml.Substring(parserPosition, index-parserPosition);
					parserPosition = index;
					return text;
				}
				string found = xml.Substring(parserPosition);
				parserPosition = xmlLength;
				return found;
			}
			return "";
		}

		/// <summary>
		/// From the current parser position, try and find if the next
		/// piece of text is whitespace, and if so, skip it.
		/// </summary>
		private string SkipWhitespace()
		{
			string found = WhitespaceScout();
			if (found == null)
				return null;

			parserPosition += found.Length;
			return found;
		}

		/// <summary>
		/// From the current parser position, return the whitespace that
		/// follows, or null if there is none.
		/// </summary>
		private string WhitespaceScout()
		{
			int xmlLength = this.xmlLength;		// faster

			int newPosition = parserPosition;
			while (newPosition < xmlLength) {
				char ch = xml[newPosition];
				if (!char.IsWhiteSpace(ch))
					break;
				newPosition++;
			}

			// If newPosition equals parserPosition, we have not found
			// whitespace, so we don't just return "".
			if (newPosition == parserPosition)
				return null;

			return xml.Substring(parserPosition, newPosition-parserPosition);
		}

		private string ElementNameScout(out string followingWhitespace)
		{
			int index = parserPosition;
			followingWhitespace = SkipWhitespace();

			string name = ElementNameScout();
			parserPosition = index;
			return name;
		}

		/// <summary>
		/// From the current parser position, try and find if the next
		/// piece of text is a valid element name; if so, return it,
		/// otherwise return null.
		/// </summary>
		private string ElementNameScout()
		{
			// A name starts with a letter and may then contain letters,
			// digits, '_', '-', '.' and ':'.

			int xmlLength = this.xmlLength;		// faster

			if (parserPosition >= xmlLength)
				return null;

			char ch = xml[parserPosition];
			if ((ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z')) {
				int newPosition = parserPosition+1;
				while (newPosition < xmlLength) {
					ch = xml[newPosition];
					if ('a' <= ch && ch <= 'z') {
						newPosition++;
						continue;
					}
					if ('A' <= ch && ch <= 'Z') {
						newPosition++;
						continue;
					}
					if ('0' <= ch && ch <= '9') {
						newPosition++;
						continue;
					}
					if (ch == '_' || ch == '-' || ch == '.' || ch == ':') {
						newPosition++;
						continue;
					}
					break;
				}

				return xml.Substring(parserPosition, newPosition - parserPosition);
			}
			
			return null;
		}

		private string TextScout()
		{
			StringBuilder sb = new StringBuilder();

			int initial = parserPosition;
			sb.Append(ParseTextToEnd());
			parserPosition = initial;
			if (sb.Length == 0)
				return null;
			return sb.ToString();
		}

		// Unencodes &#nnn; and &xxx; references
		private static string DecodeSgmlText(string text)
		{
			if (text == null)
				return null;
			if (text == "")
				return "";

			StringBuilder builder = new StringBuilder();
			int length = text.Length;
			int index = 0;
			int ampIndex = text.IndexOf('&');
			while (ampIndex != -1) {
				int charIndex = text.IndexOfAny(AmpClose, ampIndex+1);
				if (charIndex == -1) {
					break;
				}
				if (text[charIndex] == '&') {
					builder.Append(text, index, charIndex-index);
					index = charIndex;
					ampIndex = charIndex;
					continue;
				}
				if (index != ampIndex) {
					builder.Append(text, index, ampIndex-index);
				}
				string token = text.Substring(ampIndex, charIndex+1-ampIndex);

				builder.Append(DecodeSgmlToken(token));

				index = charIndex+1;
				if (index >= length)
					break;

				ampIndex = text.IndexOf('&', index);
			}
			if (index<length)
				builder.Append(text, index, length-index);
			return builder.ToString();
		}

		private static string DecodeSgmlToken(string token)
		{
			string tokenLower = token.ToLower();
			switch (tokenLower) {
				case "&quot;":
					return new String('\"',1);
				case "&amp;":
					return new String('&',1);
				case "&lt;":
					return new String('<',1);
				case "&gt;":
					return new String('>',1);
				case "&nbsp;":
					return new String('\u00A0', 1);
			}
			if (token[1] == '#') {
				if (token.Length == 3) {
					return "&#;";
				}
				try {
					tokenLower = ((char)ushort.Parse(token.Substring(2, token.Length-3))).ToString();
				} catch {
					tokenLower = token;
				}
			} else {
				return token;
			}
			return tokenLower;
		}

		private static char[] AmpClose = new Char[] {'&',';'};
	}
}
