using System;
using System.Web;
using System.Web.Security;
using System.Web.Configuration;
using System.Configuration;

namespace ZalroRio
{
	/// <summary>
	/// Who the users are: names, ids, passwords and administrators. A registered user's id is
	/// the user name as configured; guests have "Guest:" ids (ChatWebUtility.InitUniqueId).
	/// </summary>
	public abstract class ChatProvider
	{
		static ChatProvider instance = new FormsChatProvider();

		public static ChatProvider Instance
		{
			get { return instance; }
		}

		public static ChatProvider GetInstance(ChatPortal portal)
		{
			return instance;
		}

		/// <summary>
		/// The identity of the logged-on user of the current request, or null.
		/// </summary>
		public abstract AppChatIdentity GetLogonIdentity();
		public abstract string ToUserId(string name);
		public abstract bool ValidateUser(string name, string password);
		public abstract bool IsAdministrator(string userid);
		public abstract bool IsRegisteredUser(string userid);
		/// <summary>
		/// The id of the registered user with this name, or null.
		/// </summary>
		public abstract string GetRegisteredUserId(string name);
	}

	/// <summary>
	/// Users and passwords of ASP.NET Forms authentication (the credentials in web.config);
	/// administrators are the user names listed in the appSetting "ZalroRio.Administrators".
	/// </summary>
	public class FormsChatProvider : ChatProvider
	{
		public override AppChatIdentity GetLogonIdentity()
		{
			HttpContext context = HttpContext.Current;
			if (context == null || context.User == null || !context.User.Identity.IsAuthenticated)
				return null;

			string name = context.User.Identity.Name;
			return new AppChatIdentity(name, false, ToUserId(name), ChatWebUtility.GetIP(context));
		}

		// Forms user names are not case sensitive.
		private FormsAuthenticationUser FindUser(string name)
		{
			if (name == null)
				return null;

			AuthenticationSection section = (AuthenticationSection)WebConfigurationManager.GetSection("system.web/authentication");
			foreach (FormsAuthenticationUser user in section.Forms.Credentials.Users)
			{
				if (String.Compare(user.Name, name, true) == 0)
					return user;
			}
			return null;
		}

		public override string ToUserId(string name)
		{
			FormsAuthenticationUser user = FindUser(name);
			return user == null ? name : user.Name;
		}

		public override bool ValidateUser(string name, string password)
		{
			return FormsAuthentication.Authenticate(name, password);
		}

		public override bool IsAdministrator(string userid)
		{
			if (userid == null)
				return false;

			string admins = ConfigurationSettings.AppSettings["ZalroRio.Administrators"];
			if (admins == null)
				return false;

			foreach (string name in admins.Split(',', ';'))
			{
				if (String.Compare(name.Trim(), userid, true) == 0)
					return true;
			}
			return false;
		}

		public override bool IsRegisteredUser(string userid)
		{
			return FindUser(userid) != null;
		}

		public override string GetRegisteredUserId(string name)
		{
			FormsAuthenticationUser user = FindUser(name);
			return user == null ? null : user.Name;
		}
	}
}
