/*
 * Handles visitor requests to the support agent channel. OnInit works out the page's directory
 * URL, a display name, an identity, the culture, the visited URL and the referrer. When a Type
 * query value is given, it hands these to ExecuteRequest and splits the "code:detail" reply into
 * status and result for the page. ExecuteRequest forwards the call when running as a cluster
 * client; otherwise it calls SupportAgentChannel for VISIT, ACCEPT or REJECT while holding the
 * portal lock. The chosen name is written back to the CCLSGN cookie so later requests reuse it.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI.HtmlControls;
using System.Web.UI;
using ZalroRio;

namespace ZalroRio
{
	[ChatServerTypeAttribute()]
	public class ChatCrossDomainScript : Page
	{
        /// <summary>
        /// The request URL with its query removed and then cut after its last slash, giving the URL
        /// of the page's directory.
        /// </summary>
        protected string baseurl;
        protected string type;
        protected string status;
        protected string result;

		protected override void OnInit(EventArgs args)
		{
			ChatUtility.CheckQueryString( Context );

			base.OnInit( args ); 
			
			HttpContext context = Context;


			baseurl = Request.Url.ToString();

			int pos = baseurl.IndexOf("?");

			if (pos != -1)
			{
				baseurl = baseurl.Substring(0, pos);
			}

			baseurl = baseurl.Substring(0, baseurl.LastIndexOf("/") + 1);
			

			string customerid = ChatWebUtility.InitUniqueId();

			string name = context.Request.QueryString["Name"];
			string ipaddr = ChatWebUtility.GetIP(context);
			string platform = ChatWebUtility.GetPlatform();
			string browser = ChatWebUtility.GetBrowser();
			AppChatIdentity identity = ChatWebUtility.GetLogonIdentity();
	
			
			// The name falls back in order: the Name query value, the logon identity's display
			// name, the CCLSGN cookie, then the generated customer id up to its first '-' with ':'
			// turned into '_', so an id such as ab:cd-ef becomes ab_cd.
			if (name == null || name == "")
			{
				if (identity != null)
				{
					name = identity.DisplayName;
				}

				if (name == null || name == "")
				{
					HttpCookie cookie = context.Request.Cookies["CCLSGN"];

					if (cookie != null)
					{
						name = cookie.Value;
					}
				}

				if (name == null || name == "")
				{
					name = customerid;

					int pos2 = name.IndexOf('-');

					if (pos2 != -1)
					{
						name = name.Substring(0, pos2);
					}

					name = name.Replace(':', '_');
				}						
			}
	

			//Set cookie

			HttpCookie cck = new HttpCookie("CCLSGN", name);

			// Any setting other than the string False gives the cookie a one-year life; with False
			// it stays a session cookie.
			if (ChatWebUtility.GetConfig("EnableLongTimeCookies") != "False")
			{
				cck.Expires = DateTime.Now.AddYears(1);
			}

			context.Response.Cookies.Add(cck);


			//Init identity
			if (identity == null)
			{
				identity = new AppChatIdentity(name, true, customerid, ChatWebUtility.GetIP(context));
			}



			//Get culture
			string culture = "";

			// A missing or empty UserLanguages list throws here, and the exception is swallowed,
			// leaving culture empty.
			try
			{
				culture = context.Request.UserLanguages[0];

			    if (culture == null)
				{
					culture = "";
				}
			}
			catch 
			{

			}

			string url = context.Request.QueryString["Url"];
			
			// With no Url query value, the referring page's absolute URL is used, or an empty
			// string when there is none.
			if (url == null || url == "")
			{	
				Uri referrerurl = context.Request.UrlReferrer;

				if (referrerurl != null)
				{
					url = referrerurl.AbsoluteUri;
				}
				else
				{
					url = "";
				}
			}

			string referrer = context.Request.QueryString["Referrer"];

			if (referrer == null)
			{
				referrer = "";
			}


			string email = null;
			string department = null;
			string question = null;


            string reqtype = context.Request.QueryString["Type"];

            if (reqtype != null && reqtype != "")
            {
                string content = ExecuteRequest(reqtype, identity, customerid, name, ipaddr, culture, platform, browser, url, referrer, email, department, question);

                // Splits on the first colon only, so a detail containing colons stays whole in
                // result.
                string[] ret = content.Split(new char[] { ':' }, 2);

                type = reqtype;
                status = ret[0];
                result = ret[1];
            }

			// When not a cluster client, an unrecognised type makes ExecuteRequest return just
			// ":", so status is empty and the page shows LOADING, just as it does for a request
			// with no Type.
			if (status == null || status == "")
			{
				status = result = "LOADING";
			} 
    
		}


        public static string ExecuteRequest( string requestType , ChatIdentity identity, string customerid, string name, string ipaddr, string culture, string platform, string browser, string url, string referrer, string email, string department, string question)
        {
            if (ClusterSupport.IsClusterClient)
            {
                return (string)ClusterSupport.ExecuteCurrentMethod(requestType , identity, customerid, name, ipaddr, culture, platform, browser, url, referrer, email, department, question);
            }

            string returncode = null;
            string detail = null;

            ChatPortal portal = ChatSystem.Instance.GetCurrentPortal();

            // Agent channel calls run while the portal is locked, the same lock the frame page
            // takes around place operations.
            lock (portal)
            {

                SupportAgentChannel agentchannel = (SupportAgentChannel)portal.GetPlace("SupportAgent");

                if (requestType == "VISIT")
                {
                    returncode = agentchannel.HandleCustomerVisit(identity, name, ipaddr, culture, platform, browser, url, referrer, out detail);
                }
                
                if (requestType == "ACCEPT")
                {
                    returncode = agentchannel.HandleCustomerAcceptInvite(customerid, out detail);
                }

                if (requestType == "REJECT")
                {
                    returncode = agentchannel.HandleCustomerRejectInvite(customerid, out detail);
                }
            }

            return returncode + ":" + detail;
        }
	}
}
