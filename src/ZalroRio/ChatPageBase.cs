/*
 * Base classes for chat pages and user controls: the page checks the query string before normal
 * initialisation, and both render inside a ResourceContext that is disposed once rendering ends.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;


namespace ZalroRio
{
	public class ChatPageBase : Page
	{
		protected override void OnInit(EventArgs e)
		{
            ChatUtility.CheckQueryString(this.Context);

			base.OnInit (e);
		}

        protected override void Render(HtmlTextWriter writer)
        {
            using (new ResourceContext(writer))
            {

                base.Render(writer);
            }
        }
	}

    public class ChatCtrlBase : System.Web.UI.UserControl
    {
        protected override void Render(HtmlTextWriter writer)
        {
            using (new ResourceContext(writer))
            {
         
                base.Render(writer);
            }
        }
    }
}
