/*
 * Web service methods for the support console: a test string, the server time, a logon check that
 * also sets up an administrator agent, and a login that sets a forms-authentication cookie. Login
 * results are reported as the integer codes declared here.
 */
using System;
using System.Web;
using System.Web.Services;

using ZalroRio;

namespace ZalroRio {
    public class SupportService : System.Web.Services.WebService {

        public SupportService() {
        }

        [WebMethod]
        public string HelloWorld() {
            return "Hello World";
        }

        [WebMethod]
        public DateTime GetServerTime() {
            return DateTime.Now;
        }

        [WebMethod]
        public void SupportInit() {
        }

        [WebMethod]
        public bool SupportIsLogon() {
            AppChatIdentity logon = ChatProvider.Instance.GetLogonIdentity();
            // Anonymous or missing logons count as not logged on.
            if (logon == null) return false;
            if (logon.IsAnonymous) return false;

            // Administrators are also registered as agents on every successful check.
            if (ChatProvider.Instance.IsAdministrator( logon.UniqueId))
            {
                ChatWebUtility.SetupAdministratorAgent(logon.UniqueId);
            }

            return true;
        }

        public const int LoginOK = 0;
        public const int LoginFailed = 1;
        public const int LoginWrongUsername = 2;
        public const int LoginWrongPassword = 3;
        public const int LoginErrorNotAgent = 4;
        public const int LoginNoPermission = 5;

        [WebMethod]
        public int SupportLogin(string loginName, string password) {

            // Null arguments throw; empty ones return a code instead.
            if (loginName == null) throw new ArgumentNullException("loginName");
            if (password == null) throw new ArgumentNullException("password");

            loginName = loginName.Trim();

            if (loginName == "") return LoginWrongUsername;
            if (password == "") return LoginWrongPassword;

            // A failed validation returns the same code as an empty password.
            if (!ChatProvider.Instance.ValidateUser(loginName, password)) {
                return LoginWrongPassword;
            }

            string userid = ChatProvider.Instance.ToUserId(loginName);
            // The cookie holds the mapped user id rather than the typed name; false makes it last
            // only for the browser session.
            System.Web.Security.FormsAuthentication.SetAuthCookie(userid, false);

            return LoginOK;
        }
    }
}
