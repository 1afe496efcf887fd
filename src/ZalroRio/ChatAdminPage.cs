/*
 * Guards the admin pages: outside design mode it sends visitors without a logon to the login page
 * and rejects non-administrators with HTTP 403 before normal initialisation, and it renders inside
 * a ResourceContext.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace ZalroRio
{
    public class ChatAdminPage : ChatPageBase
    {
        protected override void OnInit(EventArgs e)
        {
            if (Site != null && Site.DesignMode)
            {
                base.OnInit(e);
                return;
            }

            AppChatIdentity identity = ChatWebUtility.GetLogonIdentity();

            // Redirect with only a URL ends the response, so the administrator check below is
            // reached only for a logged-on identity.
            if (identity == null)
            {
                Response.Redirect(ChatWebUtility.ResolveResource(Context ,ChatWebUtility.LoginUrl));
            }

            if (!ChatWebUtility.CurrentIdentityIsAdministrator)
            {
                throw new HttpException(403, "Forbidden: You don't have permission to access Admin Console. Please login as admin.");
            }

            base.OnInit(e);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            using (new ResourceContext(writer))
            {
                base.Render(writer);
            }
        }
    }
}
