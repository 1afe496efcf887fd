/*
 * Answers a customer's support-chat request as a plain-text, uncached reply. It reads the
 * visitor's details from the query string, blanking some fields that contain markup characters. It
 * picks a display name, stores it in the CCLSGN cookie and builds an identity when nobody is
 * logged on. Brand-new guest ids get an immediate WAIT or VISIT reply. All other requests go to
 * ExecuteRequest, which forwards to a cluster server or calls the portal's SupportAgent channel
 * under a lock. Replies are colon-separated strings headed by a status word such as READY,
 * WAITING, INVITE, ERROR or EXPIRED.
 */
using System;
using System.Web;

namespace ZalroRio
{
    [ChatServerType]
    public class SupportCustomerHandler : IHttpHandler
    {
        /// <summary>
        /// Any of these characters in a value makes ProtectQueryString reject the whole value.
        /// </summary>
        static char[] invalidchars = "<>'\"".ToCharArray();
        /// <summary>
        /// A null value stays null, and any value holding a rejected character becomes "" rather
        /// than being stripped; "a&lt;b" gives "" and "Ann" stays "Ann".
        /// </summary>
        protected string ProtectQueryString(string val)
        {
            if (val == null)
                return null;

            //检查是否存在任何非法字符。
            if (val.IndexOfAny(invalidchars) != -1)
            {
                return "";
            }

            return val;
        }

        /// <summary>
        /// Filled by InitUniqueId; true when the customer id was created on this request.
        /// </summary>
        bool isnewid = false;

        public void ProcessRequest(HttpContext context)
        {
            // No-cache settings and a zero expiry stop browsers or proxies from replaying an
            // earlier status reply.
            context.Response.Cache.SetCacheability(System.Web.HttpCacheability.NoCache);
            context.Response.Cache.SetAllowResponseInBrowserHistory(false);
            context.Response.Expires = 0;
            context.Response.ContentType = "text/plain";

            string customerid = ChatWebUtility.InitUniqueId(out isnewid);

            string name = ProtectQueryString(context.Request.QueryString["Name"]);
            string email = ProtectQueryString(context.Request.QueryString["Email"]);
            string department = ProtectQueryString(context.Request.QueryString["Department"]);
            string question = context.Request.QueryString["Question"];
            string customdata = context.Request.QueryString["CustomData"];

            string ipaddr = ChatWebUtility.GetIP(context);
            string browser = ChatWebUtility.GetBrowser();
            string platform = ChatWebUtility.GetPlatform();

            AppChatIdentity identity = ChatWebUtility.GetLogonIdentity();

            //确定用户上次保存的名字。
            if (name == null || name == "")
            {
                if (identity != null)
                {
                    name = identity.DisplayName;
                }

                if (name == null || name == "")
                {
                    HttpCookie userinfocookie = context.Request.Cookies["CCLSGN"];
                    // Only cookie values shorter than 20 characters are used, measured before
                    // trimming.
                    if (userinfocookie != null && userinfocookie.Value.Length < 20)
                    {
                        name = ProtectQueryString(userinfocookie.Value.Trim());
                    }
                }

                if (name == null || name == "")
                {
                    // For example, "Guest:abc-123" is cut at the first hyphen to "Guest:abc", then
                    // the colon is replaced to give "Guest_abc".
                    name = customerid;

                    int p = name.IndexOf('-');
                    if (p != -1) { name = name.Substring(0, p); }

                    name = name.Replace(':', '_');
                }
            }

            // The cookie is rewritten on every request; it lasts a year unless the config value is
            // exactly "False", in which case it is a session cookie.
            HttpCookie httpCookie = new HttpCookie("CCLSGN", name);
            if (ChatWebUtility.GetConfig("EnableLongTimeCookies") != "False")
                httpCookie.Expires = System.DateTime.Now.AddYears(1);

            context.Response.Cookies.Add(httpCookie);

            if (identity == null) {
                // Without a logon, an AppChatIdentity is built from the chosen name, the customer
                // id and the client IP.
                identity = new AppChatIdentity(name, true, customerid, ChatWebUtility.GetIP(context));
            }

            string culture = "";
            // UserLanguages may be null or empty; the resulting exception is swallowed, and the
            // culture stays "".
            try {
                culture = context.Request.UserLanguages[0];
                if (culture == null) { culture = ""; }
            } catch {
            }

            string url = context.Request.QueryString["Url"];
            // The page URL comes from the Url parameter, then the Referer header's absolute URI,
            // then "".
            if (url == null || url == "")
            {
                Uri uri = context.Request.UrlReferrer;
                if (uri != null)
                {
                    url = uri.AbsoluteUri;
                }
                else
                {
                    url = "";
                }
            }

            string referrer = ProtectQueryString(context.Request.QueryString["Referrer"]);
            if (referrer == null)
            {
                referrer = "";
            }

            // A Type containing a rejected character becomes "", which ExecuteRequest reports as
            // "ERROR:no handled-".
            string requestType = ProtectQueryString(context.Request.QueryString["Type"]);

            // A guest id made on this very request cannot have channel state yet, so WAIT and
            // VISIT are answered here with the "Guest:" prefix cut and the rest lower-cased;
            // "Guest:AB12" waiting gives "WAITING:1:Guest:ab12&".
            if (isnewid && customerid.StartsWith("Guest:"))
            {
                if (requestType == "WAIT")
                {
                    string waitid = customerid.Substring(6);
                    context.Response.Write("WAITING:1:Guest:" + waitid.ToLower() + "&");
                    return;
                }
                else if (requestType == "VISIT")
                {
                    string visitid = customerid.Substring(6);
                    context.Response.Write("READY:Guest:" + visitid.ToLower() + "&");
                    return;
                }
            }

            string result = ExecuteRequest(requestType, identity, customerid, name, ipaddr, culture, platform, browser, url, referrer, email, department, question, customdata);

            context.Response.Write(result);
        }

        /// <summary>
        /// Maps channel results to reply strings; a cluster client hands the same arguments, in the
        /// same order, to ClusterSupport.ExecuteCurrentMethod and returns its result.
        /// </summary>
        public static string ExecuteRequest(string requestType, ChatIdentity identity, string customerid, string name, string ipaddr, string culture, string platform, string browser, string url, string referrer, string email, string department, string question, string customdata)
        {
            if (ClusterSupport.IsClusterClient)
            {
                return (string)ClusterSupport.ExecuteCurrentMethod(requestType, identity, customerid, name, ipaddr, culture, platform, browser, url, referrer, email, department, question, customdata);
            }

            ChatPortal portal = ChatSystem.Instance.GetCurrentPortal();
            // Locking the portal makes channel calls for one portal run one at a time.
            lock (portal)
            {
                SupportAgentChannel channel = (SupportAgentChannel)portal.GetPlace("SupportAgent");

                string r, extra;

                if (requestType == "WAIT")
                {
                    r = channel.HandleCustomerWait(identity, name, ipaddr, culture, platform, browser, url, referrer, email, department, question, customdata, out extra);

                    // A waiting reply also carries the customer id, as "WAITING:" + extra + ":" +
                    // customerid; other results give only "result:extra".
                    if (r == "WAITING") return r + ":" + extra + ":" + customerid;
                    else return r + ":" + extra;
                }

                if (requestType == "VISIT")
                {
                    r = channel.HandleCustomerVisit(identity, name, ipaddr, culture, platform, browser, url, referrer, out extra);

                    // READY replies with the customer id, INVITE and ERROR with the extra text;
                    // any other result is returned as it is.
                    if (r == "READY")
                    {
                        return "READY:" + customerid;
                    }
                    else if (r == "INVITE")
                    {
                        return "INVITE:" + extra;
                    }
                    else if (r == "ERROR")
                    {
                        return "ERROR:" + extra;
                    }
                    else return r;
                }

                if (requestType == "ACCEPT")
                {
                    r = channel.HandleCustomerAcceptInvite(customerid, out extra);
                    // Acceptance reports the session as "READY:SupportSession:" + customerid.
                    if (r == "READY")
                    {
                        return "READY:SupportSession:" + customerid;
                    }
                    else if (r == "ERROR")
                    {
                        return "ERROR:" + extra;
                    }
                    else if (r == "EXPIRED")
                    {
                        return "EXPIRED";
                    }
                    else return r;
                }

                if (requestType == "REJECT")
                {
                    // The channel's result is ignored; a rejection always answers "READY".
                    r = channel.HandleCustomerRejectInvite(customerid, out extra);
                    return "READY";
                }
            }

            // Any other type, null included, ends here; "FOO" gives "ERROR:no handled-FOO".
            return "ERROR:no handled-" + requestType;
        }

        public bool IsReusable
        {
            get
            {
                // Returning false tells ASP.NET to use a fresh handler per request, which matters
                // because isnewid is instance state.
                return false;
            }
        }
    }
}
