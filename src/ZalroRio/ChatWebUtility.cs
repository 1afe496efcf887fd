using System;
using System.Web;
using System.Web.Security;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;

namespace ZalroRio
{
	/// <summary>
	/// What the pages and handlers share: the logon, the guest id cookie, portal settings and
	/// web paths.
	/// </summary>
	[ChatServerType]
	public class ChatWebUtility
	{
		public static AppChatIdentity GetLogonIdentity()
		{
			return ChatProvider.Instance.GetLogonIdentity();
		}

		public static bool CurrentIdentityIsAdministrator
		{
			get
			{
				AppChatIdentity identity = GetLogonIdentity();
				return identity != null && ChatProvider.Instance.IsAdministrator(identity.UniqueId);
			}
		}

		public static string GetIP(HttpContext context)
		{
			return context.Request.UserHostAddress;
		}

		public static string InitUniqueId()
		{
			bool isnew;
			return InitUniqueId(out isnew);
		}

		/// <summary>
		/// The logged-on user's id; else the guest id "Guest:&lt;guid&gt;" kept in the cookie CCUID,
		/// a new one made when the request has none.
		/// </summary>
		public static string InitUniqueId(out bool isNew)
		{
			AppChatIdentity logon = GetLogonIdentity();
			if (logon != null)
			{
				isNew = false;
				return logon.UniqueId;
			}
			HttpContext context = HttpContext.Current;
			HttpCookie cookie = context.Request.Cookies["CCUID"];
			if (cookie != null && cookie.Value != null && cookie.Value.StartsWith("Guest:"))
			{
				isNew = false;
				return cookie.Value;
			}

			isNew = true;
			cookie = new HttpCookie("CCUID", "Guest:" + Guid.NewGuid().ToString());
			if (GetConfig("EnableLongTimeCookies") != "False")
				cookie.Expires = DateTime.Now.AddYears(1);
			context.Response.Cookies.Add(cookie);
			return cookie.Value;
		}

		public static string GetConfig(string name)
		{
			return ChatApi.GetConfig(name);
		}

		public static string LoginUrl
		{
			get { return FormsAuthentication.LoginUrl; }
		}

		public static string ResolveResource(HttpContext context, string url)
		{
			return ProcessWebPath(context, null, url);
		}

		/// <summary>
		/// "~/" becomes the application path; a relative path is put under basepath when given.
		/// </summary>
		public static string ProcessWebPath(HttpContext context, string basepath, string path)
		{
			if (path.StartsWith("~/"))
				return context.Request.ApplicationPath.TrimEnd('/') + path.Substring(1);
			if (basepath != null && !path.StartsWith("/"))
				return basepath.TrimEnd('/') + "/" + path;
			return path;
		}

		/// <summary>
		/// Sets (or, for null, removes) one parameter of a query string such as Request.Url.Query.
		/// </summary>
		public static string ReplaceParam(string query, string name, string value)
		{
			NameValueCollection nvc = HttpUtility.ParseQueryString(query == null ? "" : query.TrimStart('?'));
			if (value == null)
				nvc.Remove(name);
			else
				nvc[name] = value;
			string ret = nvc.ToString();
			return ret.Length == 0 ? "" : "?" + ret;
		}

		public static string GetPlatform()
		{
			return HttpContext.Current.Request.Browser.Platform;
		}

		public static string GetBrowser()
		{
			HttpBrowserCapabilities b = HttpContext.Current.Request.Browser;
			return b.Browser + " " + b.Version;
		}

		/// <summary>
		/// Administrators are made agents (of the first department, "Default" when there is none)
		/// so that they can enter the support console.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void SetupAdministratorAgent(string userid)
		{
			if (ClusterSupport.IsClusterClient)
			{
				ClusterSupport.ExecuteCurrentMethod(new object[] { userid });
				return;
			}

			ChatPortal portal = ChatSystem.Instance.GetCurrentPortal();
			lock (portal)
			{
				if (portal.DataManager.IsAgent(userid))
					return;

				SupportDepartment[] departments = portal.DataManager.GetDepartments();
				if (departments.Length == 0)
				{
					portal.DataManager.AddDepartment("Default");
					departments = portal.DataManager.GetDepartments();
				}
				portal.DataManager.AddAgent(departments[0].DepartmentId.ToString(), userid);
			}
		}

		public static string FormatSize(long size)
		{
			if (size < 1024)
				return size.ToString() + " bytes";
			if (size < 1024 * 1024)
				return (size / 1024.0).ToString("0.##") + " KB";
			return (size / 1048576.0).ToString("0.##") + " MB";
		}

		#region send file settings (portal settings of the same names)
		private static bool GetAllow(string name)
		{
			return GetConfig(name) == "True";
		}

		// In bytes; 1024000 when not set.
		private static long GetSize(string name)
		{
			string val = GetConfig(name);
			long size;
			if (val == null || !long.TryParse(val, out size))
				return 1024000;
			return size;
		}

		// Extensions separated by ',' or '|'; none when not set.
		private static string GetFileType(string name)
		{
			string val = GetConfig(name);
			return val == null ? "" : val;
		}

		public static bool GlobalAllowSendFile { get { return GetAllow("GlobalAllowSendFile"); } }
		public static long GlobalSendFileSize { get { return GetSize("GlobalSendFileSize"); } }
		public static string GlobalSendFileType { get { return GetFileType("GlobalSendFileType"); } }
		public static bool MessengerAllowSendFile { get { return GetAllow("MessengerAllowSendFile"); } }
		public static long MessengerSendFileSize { get { return GetSize("MessengerSendFileSize"); } }
		public static string MessengerSendFileType { get { return GetFileType("MessengerSendFileType"); } }
		public static bool SupportAllowSendFile { get { return GetAllow("SupportAllowSendFile"); } }
		public static long SupportSendFileSize { get { return GetSize("SupportSendFileSize"); } }
		public static string SupportSendFileType { get { return GetFileType("SupportSendFileType"); } }
		#endregion
	}
}
