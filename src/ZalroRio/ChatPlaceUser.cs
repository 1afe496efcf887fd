using System;
using System.Collections;

namespace ZalroRio
{
	/// <summary>
	/// A connection's user in one place; the other connections of the place see it as an item.
	/// </summary>
	public class ChatPlaceUser : ChatPlaceItem
	{
		private ChatConnection _conn;
		private ChatIdentity _identity;
		private string _displayname;
		private DateTime _typingtime = DateTime.MinValue;

		public string Level;
		public bool Moderated;
		public string OnlineStatus = "ONLINE";
		public bool AppearOffline;
		public int SyncResID;
		public ArrayList SyncOldMsgs;

		public ChatPlaceUser(ChatPlace place, ChatConnection conn) : base(place)
		{
			_conn = conn;
			_identity = conn.Identity;
			_displayname = place.GetDisplayName(_identity);
		}

		public ChatConnection Connection
		{
			get { return _conn; }
		}

		public ChatIdentity Identity
		{
			get { return _identity; }
		}

		public string DisplayName
		{
			get { return _displayname; }
			set { _displayname = value; }
		}

		public IChatUserInfo Info
		{
			get { return Portal.DataManager.GetUserInfo(_identity.UniqueId); }
		}

		public bool IsModerator
		{
			get { return Place.IsModerator(_identity); }
		}

		public void SwitchConnection(ChatConnection conn)
		{
			_conn = conn;
		}

		public void InitConnect(bool appearOffline, bool requireModerate)
		{
			AppearOffline = appearOffline;
			if (appearOffline)
			{
				OnlineStatus = "APPEAROFFLINE";
			}
			Moderated = !requireModerate;
		}

		/// <summary>
		/// Tells the user's own connection which item it is.
		/// </summary>
		public void OnSelfAdded()
		{
			Place.Manager.PushSTCMessage(_conn, "USER_SELF", null, (string)ObjectGuid, _identity.UniqueId, _displayname);
		}

		public void OnSendMessage()
		{
			_typingtime = DateTime.MinValue;
		}

		/// <summary>
		/// False while a typing signal of the last few seconds still stands.
		/// </summary>
		public bool SetTyping()
		{
			if ((DateTime.Now - _typingtime).TotalSeconds < 3)
			{
				return false;
			}
			_typingtime = DateTime.Now;
			return true;
		}

		/// <summary>
		/// A user waiting for a moderator is seen by the moderators only, one who appears offline
		/// by nobody else.
		/// </summary>
		public override bool IsVisibleConnection(ChatConnection conn)
		{
			if (conn.Identity == _identity)
			{
				return true;
			}
			if (!Moderated)
			{
				return Place.IsModerator(conn.Identity);
			}
			return !AppearOffline;
		}

		protected override bool GetItemInfo(ChatConnection conn, string formsg, out string type, out string[] args)
		{
			type = "USER";
			IChatUserInfo info = Info;
			string ip = null;
			if (conn != null && Place.IsModerator(conn.Identity))
			{
				ip = _identity.IPAddress;
			}
			args = new string[]{
				_identity.UniqueId,
				_displayname,
				_identity.IsAnonymous ? "1" : "0",
				OnlineStatus,
				Level,
				IsModerator ? "1" : "0",
				Moderated ? "1" : "0",
				info == null ? null : info.Description,
				info == null ? null : info.PublicProperties,
				ip
			};
			return true;
		}
	}
}
