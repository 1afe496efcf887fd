/*
 * Implements one-to-one instant messaging. A message goes either to a live chat connection or, for
 * users who reach the place only by polling, into a per-connection buffer. Polling clients enter
 * through ChatMessenger.HandlePartial, which creates or reuses a MessengerConnection; that
 * connection's HandlePartial returns the buffered messages and a cached offline-message count.
 * DispatchMessage validates a message with CheckMessage, decides its offline flag, delivers it,
 * echoes it to the sender and logs it. RemoveConnection and LoadHistoryMessages write the
 * InstantActivateTime server property, and the history and polling code read it to choose which
 * stored offline messages to load or count.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Web;
using System.Xml;
using ZalroRio;


namespace ZalroRio
{
	/// <summary>
	/// ChatMessenger
	/// </summary>
	public class ChatMessenger : ChatPlace
	{
		public ChatMessenger(ChatPortal portal) : base(portal, "Messenger")
		{}

		/// <summary>
		/// Always false, so the base class's moderator list and its administrator fallback are not
		/// consulted in this place.
		/// </summary>
		public override bool IsModerator(ChatIdentity identity)
		{
			return false;
		}

		/// <summary>
		/// This override and the Locked and Password overrides pin fixed values, and their setters
		/// ignore assignments: anonymous entry stays off, the place is never locked and it has no
		/// password.
		/// </summary>
		public override bool AllowAnonymous
		{
			set
			{
			}

			get
			{
				return false;
			}
		}

		public override bool Locked
		{
			set
			{
			}

			get
			{
				return false;
			}
		}

		public override string Password
		{
			set
			{
			}

			get
			{
				return null;
			}
		}

		public override string Location
		{
			get
			{
				return "Messenger";
			}
		}

		public override string PlaceTitle
		{
			get
			{
				return "Messenger";
			}
		}

		public override int MaxOnlineCount
		{
			get
			{
				return int.MaxValue;
			}
		}

		/// <summary>
		/// For a live, non-messenger connection, its activation time is saved as
		/// InstantActivateTime before removal. The next history load or partial poll then starts
		/// from that time. Messenger connections skip this, so the stored time stays unchanged.
		/// </summary>
		protected internal override void RemoveConnection(ChatConnection conn, string reason)
		{
			if (!(conn is MessengerConnection))
			{
				conn.PlaceUser.Info.SetServerProperty("InstantActivateTime", conn.ActivateTime.Ticks.ToString());
				Portal.DataManager.UpdateUserInfo(conn.PlaceUser.Info);
			}

			base.RemoveConnection (conn, reason);
		}

		protected internal override void DispatchMessage(ChatConnection conn, NameValueCollection nvc, string[] args)
		{
			// Arguments are positional: text, html, target user id and target display name, the
			// order SendFileMessage also builds.
			string text = args[0];
			string html = args[1];
			string targetuserid = args[2];
			string targetname = args[3];

			string errormsg;
			// CheckMessage may replace html with its sanitized form, or with null. A rejection
			// goes back only to the sender, as SYS_ERROR_MESSAGE.
			if (!this.CheckMessage(conn, text, ref html, out errormsg))
			{
				Manager.PushSTCMessage(conn, "SYS_ERROR_MESSAGE", null, new string[]{errormsg});
				return;
			}

		    // The flag stays "1" unless the target is in this place on a live connection that
		    // IsVisibleConnection reports as visible to the sender. A user who is absent, or
		    // present only through a MessengerConnection, counts as offline.
		    bool offline = true;
			if (targetuserid == null || targetuserid.Length == 0)
			{
				Manager.PushSTCMessage(conn, "SYS_ERROR_MESSAGE", null, new string[]{"INVALIDTARGET"});
				return;
			}

            ChatPlaceUser targetUser = this.FindUser(targetuserid);
            if (targetUser != null)
            {
                if (targetUser.Connection is MessengerConnection)
                {
                    offline = true;
                }
                else
                {
                    if (targetUser.IsVisibleConnection(conn))
                    {
                        offline = false;
                    }
                    else
                    {
                        offline = true;
                    }
                }
            }

            // An Emotion entry in nvc, whatever its value, turns the message into USER_DOEMOTE.
            // nvc is also passed on into JoinToMsg.
            string msgid = "USER_MESSAGE";
            if (nvc != null)
            {
                if (nvc["Emotion"] != null)
                {
                    msgid = "USER_DOEMOTE";
                }
            }

            // Field order: sender object guid, sender user id, sender display name, text, html,
            // target id, target name, offline flag, then the send time as UTC ticks.
            string message = ChatUtility.JoinToMsg(msgid, nvc,
				(string)conn.PlaceUser.ObjectGuid,
				conn.PlaceUser.Identity.UniqueId,
				conn.PlaceUser.DisplayName,
				text,
				html,
				targetuserid,
				targetname,
                offline ? "1" : "0",
				DateTime.Now.ToUniversalTime().Ticks.ToString());

			if (targetUser != null)
			{
				// A messenger target also gets the message recorded in its buffer, because its
				// PushSTCMessage override discards what it is handed; the next poll returns the
				// recorded entry.
				MessengerConnection targetconn = targetUser.Connection as MessengerConnection;
                if (targetconn != null)
				{
					targetconn.RecordInstantMessage(conn.PlaceUser, text, html);
				}

                Manager.PushSTCMessage(targetUser.Connection, message);
			}

            // The sender receives its own message as an echo, and the log call runs whether or not
            // the target was found.
            this.Manager.PushSTCMessage(conn, message);
            this.Portal.DataManager.AsyncLogInstantMessage(conn.Identity, targetuserid, targetname, offline, text, html);
        }

		protected internal override void LoadHistoryMessages(ChatConnection conn)
		{
			// Without a stored InstantActivateTime, a fixed early default is used, so the query
			// reaches back to it. A stored value is a tick count, as written by RemoveConnection.
			DateTime lasttime = new DateTime(2000, 1, 1);
			string lastt = conn.PlaceUser.Info.GetServerProperty("InstantActivateTime");
			if (lastt != null)
			{
				lasttime = new DateTime(long.Parse(lastt));
			}

			this.Manager.PushSTCMessage(conn, "HISTORY_BEGIN", null);

            foreach (ChatMsgData msg in this.Portal.DataManager.LoadInstantOfflineMessages(conn.Identity.UniqueId, lasttime))
			{
                // Same field layout as DispatchMessage, with an empty string where the sender's
                // object guid would be.
                this.Manager.PushSTCMessage(conn, "USER_MESSAGE", null, "", msg.SenderId, msg.Sender, msg.Text, msg.Html, msg.TargetId, msg.Target, msg.Offline ? "1" : "0", msg.Time.ToUniversalTime().Ticks.ToString());
			}

			this.Manager.PushSTCMessage(conn, "HISTORY_END", null);

			// Live connections move the stored time to this session's activation time, so the next
			// load starts from there.
			if (!(conn is MessengerConnection))
			{
				conn.PlaceUser.Info.SetServerProperty("InstantActivateTime", conn.ActivateTime.Ticks.ToString());
				Portal.DataManager.UpdateUserInfo(conn.PlaceUser.Info);
			}
		}

		/// <summary>
		/// Returns NEEDLOGIN for a missing or anonymous identity and ONLINE when the user is
		/// already in the place on a live connection. Otherwise it returns the ACTIVE payload from
		/// the user's MessengerConnection. A first poll creates that connection and registers it
		/// with the manager as a partial connection.
		/// </summary>
		public string HandlePartial(ChatIdentity identity)
		{
			if (identity == null || identity.IsAnonymous)
			{
				return "NEEDLOGIN";
			}

			MessengerConnection mypartialconn;
			ChatPlaceUser myuser = this.FindUser(identity.UniqueId);
			if (myuser == null)
			{
				mypartialconn = new MessengerConnection(this.Portal, identity);
				this.Manager.AddPartialConnection(mypartialconn);

				myuser = mypartialconn.PlaceUser;
			}
			else
			{
				mypartialconn = myuser.Connection as MessengerConnection;
				if (mypartialconn == null)
				{
					return "ONLINE";
				}
			}

			return mypartialconn.HandlePartial();
		}

		/// <summary>
		/// Returns silently when the caller isn't in the place or the data manager doesn't know the
		/// target id. Otherwise it sends OPENCONTACT with the target's user id and display name to
		/// the caller's connection.
		/// </summary>
		public void SendOpenContact(ChatIdentity identity, string targetuserid)
		{
			ChatPlaceUser myuser = this.FindUser(identity.UniqueId);
			if (myuser == null)
			{
				return;
			}

			IChatUserInfo targetuserinfo = this.Portal.DataManager.GetUserInfo(targetuserid);
			if (targetuserinfo == null)
			{
				return;
			}
		
			this.Manager.PushSTCMessage(myuser.Connection, "OPENCONTACT", null, new string[]{targetuserinfo.UserId, targetuserinfo.DisplayName});
		}
	}
}

#region internal class MessengerConnection
/// <summary>
/// Connection for polling clients: it doesn't receive pushed messages, but buffers incoming instant
/// messages as preformatted array literals that HandlePartial hands back.
/// </summary>
internal class MessengerConnection : ChatConnection
{
	private ChatCookie _partialcookie = new ChatCookie();
	/// <summary>
	/// -1 means not yet counted; the first HandlePartial loads the count and later calls reuse it.
	/// </summary>
	private int _offlinemsgcount = -1;
    private ArrayList _msgs = new ArrayList();

	public MessengerConnection(ChatPortal portal, ChatIdentity identity) : base(portal, identity)
	{
	}

    public ChatCookie Cookie
    {
        get { return this._partialcookie; }
    }

	public string HandlePartial()
	{
        this.SetActivate(false);

        DateTime lasttime = new DateTime(2000, 1, 1);
        string lastt = this.PlaceUser.Info.GetServerProperty("InstantActivateTime");
        if (lastt != null)
        {
            lasttime = new DateTime(long.Parse(lastt));
        }

        if (_offlinemsgcount == -1)
        {
            _offlinemsgcount = this.Portal.DataManager.LoadInstantOfflineMessages(Identity.UniqueId, lasttime).Length;
        }

        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        // Example: a cached count of 3 and two recorded entries give
        // ACTIVE:{OfflineMsgCount:3,Messages:[e1,e2]}. This method doesn't clear _msgs, so each
        // call returns every entry recorded so far.
        sb.Append("{OfflineMsgCount:").Append(_offlinemsgcount).Append(",Messages:[");
        for (int i = 0; i < _msgs.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(",");
            }
            sb.Append((string)_msgs[i]);
        }
        sb.Append("]}");

		return "ACTIVE:" + sb.ToString();
	}

    internal void RecordInstantMessage(ChatPlaceUser sender, string text, string html)
    {
        string jsid = ChatUtility.EncodeJScriptString(sender.Identity.UniqueId);
        string jsname = ChatUtility.EncodeJScriptString(sender.DisplayName);
        string jshtml = ChatUtility.EncodeJScriptString(html);
        string jstext = ChatUtility.EncodeJScriptString(text);
        // Entry layout is [senderId,senderName,text,html], with each element encoded by
        // EncodeJScriptString.
        string json = "[" + jsid + "," + jsname + "," + jstext + "," + jshtml + "]";
        this._msgs.Add(json);
    }

	/// <summary>
	/// Discards every message handed to it; instant messages reach messenger clients through
	/// RecordInstantMessage and HandlePartial instead.
	/// </summary>
	protected internal override void PushSTCMessage(string message)
	{}
}

#endregion
