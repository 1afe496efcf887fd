using System;
using System.Collections;
using System.Collections.Specialized;

namespace ZalroRio
{
	/// <summary>
	/// One client of a portal: it joins one place at a time and keeps the messages the server
	/// pushes to it until the client syncs them.
	/// </summary>
	public class ChatConnection : ChatPortalDataItem
	{
		private ChatIdentity _identity;
		private ChatPlace _place;
		private ChatPlaceUser _placeuser;
		private Guid _key = Guid.NewGuid();
		private string _closereason;
		private DateTime _activatetime = DateTime.Now;
		private DateTime _actiontime = DateTime.Now;
		private ArrayList _stcmsgs = new ArrayList();
		private Strings _strings;

		public int CheckCount;

		public ChatConnection(ChatPortal portal, ChatIdentity identity) : base(portal)
		{
			if (identity == null)
			{
				throw new ArgumentNullException("identity");
			}
			_identity = identity;
		}

		public ChatIdentity Identity
		{
			get { return _identity; }
		}

		public ChatPlace Place
		{
			get { return _place; }
		}

		public ChatPlaceUser PlaceUser
		{
			get { return _placeuser; }
		}

		public Guid ConnectionKey
		{
			get { return _key; }
		}

		public string CloseReason
		{
			get { return _closereason; }
			set { _closereason = value; }
		}

		/// <summary>
		/// The last time the client synced.
		/// </summary>
		public DateTime ActivateTime
		{
			get { return _activatetime; }
		}

		/// <summary>
		/// The last time the client sent messages; the idle check reads it.
		/// </summary>
		public DateTime ActionTime
		{
			get { return _actiontime; }
		}

		/// <summary>
		/// A client that has not synced for a minute is gone.
		/// </summary>
		public virtual bool IsExpired
		{
			get { return (DateTime.Now - _activatetime).TotalSeconds > 60; }
		}

		public Strings Strings
		{
			get
			{
				if (_strings == null)
				{
					_strings = ChatApi.Strings;
				}
				return _strings;
			}
		}

		public void SetActivate(bool hasMessages)
		{
			_activatetime = DateTime.Now;
			if (hasMessages)
			{
				_actiontime = _activatetime;
			}
		}

		public void InitUser(ChatPlace place)
		{
			_placeuser = place.CreatePlaceUser(this);
		}

		public void SwitchUser(ChatPlaceUser placeuser)
		{
			_placeuser = placeuser;
		}

		protected internal virtual void OnConnect()
		{
		}

		protected internal virtual void OnDisconnect(string reason)
		{
			if (_place != null)
			{
				_place.Manager.ClosePlaceConnection(this, reason);
			}
		}

		protected internal virtual void OnAttachPlace(ChatPlace place)
		{
			_place = place;
			_closereason = null;
		}

		protected internal virtual void OnDetachPlace(string reason)
		{
			_place = null;
		}

		public void PushSTCMessage(string msgid, NameValueCollection nvc, params string[] args)
		{
			PushSTCMessage(ChatUtility.JoinToMsg(msgid, nvc, args));
		}

		protected internal virtual void PushSTCMessage(string message)
		{
			_stcmsgs.Add(message);
		}

		public string[] PopSTCMessages()
		{
			string[] msgs = (string[])_stcmsgs.ToArray(typeof(string));
			_stcmsgs.Clear();
			return msgs;
		}

		/// <summary>
		/// A web client hands its messages in with each sync (ChatManager.PreSyncData), so none
		/// wait here for the maintenance pass.
		/// </summary>
		public string[] PopCTSMessages()
		{
			return new string[0];
		}
	}

	public class ChatConnectionCollection
	{
		private Hashtable _conns = new Hashtable();

		public ChatConnection this[ChatGuid guid]
		{
			get { return (ChatConnection)_conns[guid]; }
		}

		public int Count
		{
			get { return _conns.Count; }
		}

		public void Add(ChatConnection conn)
		{
			_conns.Add(conn.ObjectGuid, conn);
		}

		public void Remove(ChatGuid guid)
		{
			_conns.Remove(guid);
		}

		public ChatConnection[] ToArray()
		{
			ChatConnection[] array = new ChatConnection[_conns.Count];
			_conns.Values.CopyTo(array, 0);
			return array;
		}

		public ChatConnection[] Find(ChatIdentity identity)
		{
			ArrayList list = new ArrayList();
			foreach (ChatConnection conn in _conns.Values)
			{
				if (conn.Identity == identity)
				{
					list.Add(conn);
				}
			}
			return (ChatConnection[])list.ToArray(typeof(ChatConnection));
		}

		public ChatConnection[] GetExpiredConnections()
		{
			ArrayList list = new ArrayList();
			foreach (ChatConnection conn in _conns.Values)
			{
				if (conn.IsExpired)
				{
					list.Add(conn);
				}
			}
			return (ChatConnection[])list.ToArray(typeof(ChatConnection));
		}
	}
}
