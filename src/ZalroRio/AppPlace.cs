/*
 * Defines the app's global and lobby channels and the manager they share. Each channel overrides
 * CreateManagerInstance to return an AppManager, and typed properties cast the base Manager,
 * Portal and Lobby back to app types. AppManager sits in the client-to-server message path: it
 * intercepts USER_APPCOMMAND messages and handles the ADDCONTACTBYNAME command by looking up a
 * registered user by name and adding that user as a contact of the sender, while every other
 * message goes on to ChatManager.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Collections.Specialized;

namespace ZalroRio
{
    public class AppGlobalChannel : ChatChannel
    {
        public AppGlobalChannel(AppPortal portal, string name)
            : base(portal, name)
        {
        }

        public override string Location
        {
            get
            {
                // Fixed value, so this channel reports no real location.
                return "Unknown"; 
            }
        }

        protected override ChatManager CreateManagerInstance()
        {
            // The Manager property below casts base.Manager to AppManager, and that cast holds
            // when the manager came from this override.
            return new AppManager(this); 
        }

        public AppManager Manager
        {
            get{ return (AppManager)base.Manager; }
        }

        public override string PlaceTitle
        {
            get { return "GlobalChannel"; }
        }
    }

    public class AppLobbyChannel : ChatLobbyChannel
    {
        public AppLobbyChannel(AppPortal portal , string name , AppLobby lobby) : base(portal, name, lobby)
		{
		}

        public AppLobby Lobby
		{
			get{ return (AppLobby)base.Lobby; }
		}

        protected override ChatManager CreateManagerInstance()
        {
            return new AppManager(this);
        }

        public AppManager Manager
        {
            get { return (AppManager)base.Manager; }
        }

        public new AppPortal Portal
        {
            get { return (AppPortal)base.Portal; }
        }
    }

    public class AppManager : ChatManager
    {
        public AppManager( ChatPlace place ) : base(place)
        {
        }

        public new AppPortal Portal
        {
            get { return (AppPortal)base.Portal; }
        }


        public override bool HandleCTSMessage(ChatConnection conn, string msgid, NameValueCollection nvc, string[] args)
        {

            // Only USER_APPCOMMAND is intercepted, and its result is returned as is: true for a
            // handled command, false otherwise.
            if (msgid == "USER_APPCOMMAND")
            {
                return HandleCTSAppCommand(conn, nvc, args);
            }

            return base.HandleCTSMessage(conn, msgid, nvc, args);
        }

        // USER_APPCOMMAND : ADDCONTACTBYNAME

        public bool HandleCTSAppCommand(ChatConnection conn, NameValueCollection nvc, string[] args)
        {
            // args[0] names the command and, for ADDCONTACTBYNAME, args[1] holds the user name; a
            // blank name is still reported as handled but does nothing.
            string appcmd = args[0];

            if (appcmd == "ADDCONTACTBYNAME")
            {
                string username = args[1].Trim();

                if (username.Length > 0)
                {
                    string targetId = ChatProvider.GetInstance(Portal).GetRegisteredUserId(username);

                    if (targetId != null)
                    {
                        // Compares the caller's own id with the looked-up id ignoring case, so
                        // adding yourself gives the CANTADDSELF alert instead of a contact.
                        if (String.Compare(conn.Identity.UniqueId, targetId, true) == 0)
                        {
                            PushSTCMessage(conn, "SYS_ALERT_MESSAGE", null, "ADDCONTACT_CANTADDSELF");
                            return true;
                        }
                  
                        IChatUserInfo userInfo = this.Portal.DataManager.GetUserInfo(targetId);

                        // A target with no display name gets the trimmed name as typed, saved
                        // before the contact is added.
                        if (userInfo.DisplayName == null || userInfo.DisplayName == "")
                        {
                            userInfo.DisplayName = username;

                            Portal.DataManager.UpdateUserInfo(userInfo);
                        }
                        
                        Portal.DataManager.AddContact(conn.Identity, targetId);
                    }
                    else
                    {
                        PushSTCMessage(conn, "SYS_ALERT_MESSAGE", null, "ADDCONTACT_INVALIDNAME");
                    }
                }
                return true;
            }
            // Unknown commands return false so the caller can treat them as unhandled.
            return false;
        }

        public override bool HandleCTSCustom(ChatConnection conn, NameValueCollection nvc, params string[] args)
        {
            return base.HandleCTSCustom(conn, nvc, args);
        }
    }
}
