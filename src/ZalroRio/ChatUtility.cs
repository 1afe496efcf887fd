/*
 * Builds and parses the message text format, in which Encode escapes each part so that a separator
 * never appears raw inside a value, and JoinToMsg and SplitMsg undo each other. The file also
 * strips script elements from text, writes quoted JavaScript string literals, and rejects requests
 * whose query values hold angle brackets. It also maps a file name's extension to a MIME type from
 * a table that is filled once.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace ZalroRio
{
	/// <summary>
	/// The wire format of every message: msgid[;key=value...][:arg...]. In each part the
	/// separators and '%' are written as %XX (hex), and a lone "%" stands for null. Properties
	/// text is the key=value list alone.
	/// </summary>
	public static class ChatUtility
	{
		const string Escaped = "%:;=";

		static string Encode(string s)
		{
			// Null becomes a lone "%", while a real "%" is written as "%25", so the two never
			// collide.
			if (s == null)
				return "%";
			StringBuilder sb = new StringBuilder(s.Length);
			foreach (char c in s)
			{
				if (Escaped.IndexOf(c) == -1)
					sb.Append(c);
				else
					sb.Append('%').Append(((int)c).ToString("X2"));
			}
			return sb.ToString();
		}

		static string Decode(string s)
		{
			if (s == "%")
				return null;
			if (s.IndexOf('%') == -1)
				return s;
			StringBuilder sb = new StringBuilder(s.Length);
			for (int i = 0; i < s.Length; i++)
			{
				if (s[i] != '%')
				{
					sb.Append(s[i]);
					continue;
				}
				// Reads the two hex digits after '%' and skips past them, so "%3D" gives '='; a
				// '%' with fewer than two characters after it, or followed by non-hex digits,
				// throws.
				sb.Append((char)Convert.ToInt32(s.Substring(i + 1, 2), 16));
				i += 2;
			}
			return sb.ToString();
		}

		public static string JoinToMsg(string msgid, NameValueCollection nvc, params string[] args)
		{
			StringBuilder sb = new StringBuilder(Encode(msgid));
			// An empty collection still adds ';', which SplitMsg reads back as an empty collection
			// rather than null.
			if (nvc != null)
				sb.Append(';').Append(GetProperties(nvc));
			if (args != null)
			{
				foreach (string arg in args)
					sb.Append(':').Append(Encode(arg));
			}
			return sb.ToString();
		}

		/// <summary>
		/// nvc is null when the message was joined without one.
		/// </summary>
		public static void SplitMsg(string msg, out string msgid, out NameValueCollection nvc, out string[] args)
		{
			// "MSG;k=v:a:%" splits into msgid "MSG", properties k=v, and args "a" and null; with
			// no ':' at all, args is empty, not null.
			string[] parts = msg.Split(':');
			int pos = parts[0].IndexOf(';');
			msgid = Decode(pos == -1 ? parts[0] : parts[0].Substring(0, pos));
			nvc = pos == -1 ? null : GetProperties(parts[0].Substring(pos + 1));
			args = new string[parts.Length - 1];
			for (int i = 1; i < parts.Length; i++)
				args[i - 1] = Decode(parts[i]);
		}

		public static string GetProperties(NameValueCollection nvc)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < nvc.Count; i++)
			{
				if (i != 0)
					sb.Append(';');
				sb.Append(Encode(nvc.GetKey(i))).Append('=').Append(Encode(nvc.Get(i)));
			}
			return sb.ToString();
		}

		public static NameValueCollection GetProperties(string text)
		{
			NameValueCollection nvc = new NameValueCollection();
			foreach (string pair in text.Split(';'))
			{
				int pos = pair.IndexOf('=');
				// Pieces without '=' are dropped; an encoded key holds no raw '=', so the first
				// one found is the separator.
				if (pos != -1)
					nvc.Add(Decode(pair.Substring(0, pos)), Decode(pair.Substring(pos + 1)));
			}
			return nvc;
		}

		/// <summary>
		/// The lazy match stops at the first closing tag, and \b keeps a tag name such as "scripts"
		/// from matching.
		/// </summary>
		static readonly Regex ScriptRegex = new Regex(@"<script\b[\s\S]*?(</script\s*>|$)", RegexOptions.IgnoreCase);

		/// <summary>
		/// Removes script elements (an unclosed one up to the end); null stays null.
		/// </summary>
		public static string StripScript(string text)
		{
			if (text == null)
				return null;
			return ScriptRegex.Replace(text, "");
		}

		/// <summary>
		/// A double-quoted literal, valid as JavaScript and JSON; null gives null.
		/// </summary>
		public static string EncodeJScriptString(string s)
		{
			if (s == null)
				return "null";
			StringBuilder sb = new StringBuilder("\"", s.Length + 2);
			foreach (char c in s)
			{
				if (c == '"' || c == '\\')
					sb.Append('\\').Append(c);
				else if (c < ' ' || c == '<' || c == '>' || c == '&' || c == '\'' || c == '\u2028' || c == '\u2029')
					sb.Append("\\u").Append(((int)c).ToString("x4"));
				else
					sb.Append(c);
			}
			return sb.Append('"').ToString();
		}

		/// <summary>
		/// Pages echo query string values: refuse any with markup in it.
		/// </summary>
		public static void CheckQueryString(HttpContext context)
		{
			NameValueCollection qs = context.Request.QueryString;
			for (int i = 0; i < qs.Count; i++)
			{
				string value = qs[i];
				// Null values pass, and the first value with '<' or '>' ends the request with
				// status 400 naming its key.
				if (value != null && value.IndexOfAny(new char[] { '<', '>' }) != -1)
					throw new HttpException(400, "Invalid query string: " + qs.GetKey(i));
			}
		}
	}

	public static class MimeTypes
	{
		static readonly Hashtable types = new Hashtable();

		static MimeTypes()
		{
			string[] list = {
				".txt", "text/plain", ".htm", "text/html", ".html", "text/html", ".css", "text/css",
				".xml", "text/xml", ".js", "application/x-javascript", ".rtf", "application/rtf",
				".gif", "image/gif", ".jpg", "image/jpeg", ".jpeg", "image/jpeg", ".png", "image/png",
				".bmp", "image/bmp", ".ico", "image/x-icon", ".tif", "image/tiff", ".tiff", "image/tiff",
				".pdf", "application/pdf", ".zip", "application/zip", ".rar", "application/x-rar-compressed",
				".gz", "application/x-gzip", ".doc", "application/msword", ".xls", "application/vnd.ms-excel",
				".ppt", "application/vnd.ms-powerpoint", ".swf", "application/x-shockwave-flash",
				".mp3", "audio/mpeg", ".wav", "audio/wav", ".wma", "audio/x-ms-wma", ".mid", "audio/midi",
				".avi", "video/x-msvideo", ".mpg", "video/mpeg", ".mpeg", "video/mpeg", ".wmv", "video/x-ms-wmv",
				".mov", "video/quicktime", ".mp4", "video/mp4" };
			for (int i = 0; i < list.Length; i += 2)
				types[list[i]] = list[i + 1];
		}

		public static string GetMimeType(string filename)
		{
			// The last dot wins and case is ignored, so "a.tar.GZ" maps by ".gz"; no dot or an
			// unknown extension gives application/octet-stream.
			int pos = filename.LastIndexOf('.');
			string type = pos == -1 ? null : (string)types[filename.Substring(pos).ToLower()];
			return type == null ? "application/octet-stream" : type;
		}
	}
}
