/*
 * A channel whose settings all live on the lobby given at construction: each property reads the
 * lobby's value and each setter writes it back to the lobby, so the channel keeps no copy of them.
 * Init makes moderators of the ids in the lobby's manager list. For one connection,
 * SendInitializeMessages pushes the lobby's topic and announcement as system info messages.
 * LoadHistoryMessages pushes the stored history between begin and end markers, leaving out
 * whispers the connection had no part in.
 */
using System;

namespace ZalroRio
{
	/// <summary>
	/// The channel of a lobby: its settings are the lobby's, its managers are moderators.
	/// </summary>
	public class ChatLobbyChannel : ChatChannel
	{
		private IChatLobby _lobby;

		public ChatLobbyChannel(ChatPortal portal, string name, IChatLobby lobby) : base(portal, name)
		{
			_lobby = lobby;
		}

		public IChatLobby Lobby
		{
			get { return _lobby; }
		}

		public override string Location
		{
			get { return "Lobby"; }
		}

		public override string PlaceTitle
		{
			get { return _lobby.Title; }
		}

		public override int MaxOnlineCount
		{
			get { return _lobby.MaxOnlineCount; }
			set { _lobby.MaxOnlineCount = value; }
		}

		public override string Password
		{
			get { return _lobby.Password; }
			set { _lobby.Password = value; }
		}

		public override bool Locked
		{
			get { return _lobby.Locked; }
			set { _lobby.Locked = value; }
		}

		public override bool AllowAnonymous
		{
			get { return _lobby.AllowAnonymous; }
			set { _lobby.AllowAnonymous = value; }
		}

		public override int HistoryCount
		{
			get { return _lobby.HistoryCount; }
			set { _lobby.HistoryCount = value; }
		}

		public override int HistoryDay
		{
			get { return _lobby.HistoryDay; }
			set { _lobby.HistoryDay = value; }
		}

		public override int MaxIdleMinute
		{
			get { return _lobby.MaxIdleMinute; }
			set { _lobby.MaxIdleMinute = value; }
		}

		public override int AutoAwayMinute
		{
			get { return _lobby.AutoAwayMinute; }
			set { _lobby.AutoAwayMinute = value; }
		}

		public override void Init()
		{
			if (_lobby.ManagerList != null)
			{
				// Commas and semicolons both separate ids, and each id is trimmed, so "x; y,,z"
				// gives x, y and z and the empty piece is skipped.
				foreach (string id in _lobby.ManagerList.Split(',', ';'))
				{
					if (id.Trim() != "")
					{
						AddModerator(id.Trim());
					}
				}
			}
		}

		protected internal override void SendInitializeMessages(ChatConnection conn)
		{
			// Null and empty texts are skipped, and the topic is pushed before the announcement.
			if (_lobby.Topic != null && _lobby.Topic != "")
			{
				Manager.PushSTCMessage(conn, "SYS_INFO_MESSAGE", null, _lobby.Topic);
			}
			if (_lobby.Announcement != null && _lobby.Announcement != "")
			{
				Manager.PushSTCMessage(conn, "SYS_INFO_MESSAGE", null, _lobby.Announcement);
			}
		}

		protected internal override void LoadHistoryMessages(ChatConnection conn)
		{
			Manager.PushSTCMessage(conn, "HISTORY_BEGIN", null);
			// The cutoff is HistoryDay days before now, so with HistoryDay 3 it is three days ago.
			foreach (ChatMsgData msg in Portal.DataManager.LoadChannelHistoryMessages(PlaceName, HistoryCount, DateTime.Now.AddDays(-HistoryDay)))
			{
				// A whisper goes only to its sender and its target.
				if (msg.Whisper && String.Compare(msg.SenderId, conn.Identity.UniqueId, true) != 0 && String.Compare(msg.TargetId, conn.Identity.UniqueId, true) != 0)
				{
					continue;
				}
				// Whisper is sent as "1" or "0", and the time as its UTC ticks in decimal text.
				Manager.PushSTCMessage(conn, "USER_MESSAGE", null, "", msg.SenderId, msg.Sender, msg.Text, msg.Html, msg.TargetId, msg.Target, msg.Whisper ? "1" : "0", msg.Time.ToUniversalTime().Ticks.ToString());
			}
			// The end marker is sent even when no message was pushed.
			Manager.PushSTCMessage(conn, "HISTORY_END", null);
		}
	}
}
