/*
 * Three connection types for the app, a base and its web and TCP variants, each passing the portal
 * and identity straight to ChatConnection and adding no behaviour of its own.
 */
using System.Web;
using ZalroRio;

namespace ZalroRio
{
    public class AppBaseConnection : ChatConnection
    {
        public AppBaseConnection(ChatPortal portal , ChatIdentity identity) : base(portal, identity)
		{
		}
    }

    public class AppWebConnection : AppBaseConnection
    {

        public AppWebConnection(ChatPortal portal, ChatIdentity identity)
            : base(portal, identity)
        {
        }
    }
    public class AppTcpConnection : AppBaseConnection 
    {

        public AppTcpConnection(ChatPortal portal , ChatIdentity identity) : base(portal, identity)
		{
		}
    }
}
