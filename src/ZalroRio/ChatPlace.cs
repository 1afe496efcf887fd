/*
 * Defines the abstract base for chat places, plus a small base that gives every portal object a
 * portal reference, a creation time and a new ChatGuid. A place holds its connections, its items
 * and a case-insensitive index from user id to user, which AddItem and RemoveItem keep in step.
 * Settings such as password, lock, limits and idle times are overridable properties, and the kick
 * and moderator lists are created on first use. CheckMessage runs the HTML sanitizer, then length,
 * word-length and bad-word rules, building regexes through MakeSafeNonReExpression and IsMatch.
 * The ChatManager is created on first use and does the message pushing; Dispose tears down
 * connections, items and manager in that order.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;


namespace ZalroRio
{
	#region class ChatPlace
	/*
	 * The base class of all place types
	 */
	public abstract class ChatPlace : ChatPortalDataItem
	{
		private string _placeName;
		private int _maxonline = int.MaxValue;
		private string _password;
		private bool _locked;
		private bool _allowanonymous = true;

		/// <summary>
		/// History defaults are 20 messages and 20 days; idle and auto-away minutes default to
		/// int.MaxValue.
		/// </summary>
		private int _hislimit = 20;
		private int _hisday = 20;
		private int _maxidle = int.MaxValue;
		private int _autoawaytime = int.MaxValue;

		private bool _moderatemode;

		/// <summary>
		/// Set at construction and reset by SetActivate; IsExpired measures from it.
		/// </summary>
		private DateTime _activatetime = DateTime.Now;

		private ChatConnectionCollection _conns = new ChatConnectionCollection();
		private Hashtable _items = new Hashtable();
		/// <summary>
		/// Keyed by Identity.UniqueId without regard to case, so FindUser("Bob") and
		/// FindUser("bob") return the same user.
		/// </summary>
		private Hashtable _userids = new Hashtable(new CaseInsensitiveHashCodeProvider(), new CaseInsensitiveComparer());

		/// <summary>
		/// These stay null until first use, and the Clear methods set them back to null rather than
		/// emptying them.
		/// </summary>
		private ArrayList _kickedusers;
		private ArrayList _kickedips;
		private Hashtable _moderatorids;

		private ChatManager _manager;
		

		public ChatPlace(ChatPortal portal, string name) : base(portal)
		{
			if (name == null)
			{
				throw new ArgumentNullException("name");
			}

			_placeName = name;
		}

		#region Include Functions
		public abstract string Location
		{
			get;
		}

		public string PlaceName
		{
			get
			{
				return this._placeName;
			}
		}

		public virtual string PlaceTitle
		{
			get
			{
				return "NoTitle";
			}
		}

		public virtual int MaxOnlineCount
		{
			get
			{
				return this._maxonline;
			}
			set
			{
				this._maxonline = value;
			}
		}

		public virtual string Password
		{
			get
			{
				return this._password;
			}
			set
			{
				this._password = value;
			}
		}

		public virtual bool Locked
		{
			get
			{
				return this._locked;
			}
			set
			{
				this._locked = value;
			}
		}

		public virtual bool AllowAnonymous
		{
			get
			{
				return this._allowanonymous;
			}
			set
			{
				this._allowanonymous = value;
			}
		}

		public virtual int HistoryCount
		{
			get
			{
				return this._hislimit;
			}
			set
			{
				this._hislimit = value;
			}
		}

		public virtual int HistoryDay
		{
			get
			{
				return this._hisday;
			}
			set
			{
				this._hisday = value;
			}
		}

		public virtual int MaxIdleMinute
		{
			get
			{
				return this._maxidle;
			}
			set
			{
				this._maxidle = value;
			}
		}

		public virtual int AutoAwayMinute
		{
			get
			{
				return this._autoawaytime;
			}
			set
			{
				this._autoawaytime = value;
			}
		}

		public bool ModerateMode
		{
			get
			{
				return this._moderatemode;
			}
			set
			{
				this._moderatemode = value;
			}
		}

		public virtual void AddKickedUser(ChatIdentity identity)
		{
			if (_kickedusers == null)
			{
				_kickedusers = new ArrayList();
			}
			// Duplicates are skipped; ArrayList.Contains compares with ChatIdentity's Equals.
			if (!_kickedusers.Contains(identity))
			{
				_kickedusers.Add(identity);
			}
		}

		public virtual bool IsKicked(ChatIdentity identity)
		{
			if (_kickedusers == null)
			{
				return false;
			}

			return _kickedusers.Contains(identity);
		}

		public virtual void ClearKickedUsers()
		{
			_kickedusers = null;
		}

		public virtual void AddKickedIP(string ipaddr)
		{
			if (_kickedips == null)
			{
				_kickedips = new ArrayList();
			}
			if (!_kickedips.Contains(ipaddr))
			{
				_kickedips.Add(ipaddr);
			}
		}

		public virtual bool IsKickedIP(string ipaddr)
		{
			if (_kickedips == null)
			{
				return false;
			}

			return _kickedips.Contains(ipaddr);
		}

		public virtual void ClearKickedIPs()
		{
			_kickedips = null;
		}

		public virtual string GetDisplayName(ChatIdentity identity)
		{
			return identity.DisplayName;
		}

		/// <summary>
		/// Moderator ids match without regard to case through lower-cased keys. An id not in the
		/// list still counts as moderator when the data manager reports it as an administrator id.
		/// </summary>
		public virtual bool IsModerator(ChatIdentity identity)
		{
			if (_moderatorids != null)
			{
				if (_moderatorids.ContainsKey(identity.UniqueId.ToLower()))
				{
					return true;
				}
			}
			
			return this.Portal.DataManager.IsAdministratorId(identity.UniqueId);
		}

		public virtual void AddModerator(string userid)
		{
			if (_moderatorids == null)
			{
				_moderatorids = new Hashtable();
			}
			
			// The key is the lower-cased id and the value is the id as given; adding the same id
			// again overwrites the entry.
			_moderatorids[userid.ToLower()] = userid;
		}

		public virtual void RemoveModerator(string userid)
		{
			if (_moderatorids != null)
			{
				_moderatorids.Remove(userid.ToLower());
			}
		}

		public DateTime ActivateTime
		{
			get
			{
				return this._activatetime;
			}
		}

		public virtual void SetActivate()
		{
			this._activatetime = DateTime.Now;
		}

		/// <summary>
		/// True once more than 300 seconds have passed since construction or the last SetActivate
		/// call.
		/// </summary>
		public virtual bool IsExpired
		{
			get
			{
				return (DateTime.Now - this._activatetime).TotalSeconds > 300;
			}
		}

		protected virtual ChatManager CreateManagerInstance()
		{
			return new ChatManager(this);
		}

		/// <summary>
		/// Created on first access through CreateManagerInstance, which subclasses can override to
		/// supply their own manager.
		/// </summary>
		public ChatManager Manager
		{
			get
			{
				if (this._manager == null)
				{
					this._manager = this.CreateManagerInstance();
				}

				return _manager;
			}
		}

		protected internal virtual void AcceptConnection(ChatConnection conn)
		{
			this._conns.Add(conn);
		}

		protected internal virtual void RemoveConnection(ChatConnection conn, string reason)
		{
			this._conns.Remove(conn.ObjectGuid);
		}

		public int GetConnectionCount()
		{
			return this._conns.Count;
		}

		public ChatConnection[] GetAllConnections()
		{
			return this._conns.ToArray();
		}

		public ChatConnection FindConnection(ChatGuid guid)
		{
			return this._conns[guid];
		}

		public int GetItemCount()
		{
			return this._items.Count;
		}

		public ChatPlaceItem[] GetAllItems()
		{
			ChatPlaceItem[] items = new ChatPlaceItem[_items.Count];
			_items.Values.CopyTo(items, 0);
			return items;
		}

		public ChatPlaceItem FindItem(ChatGuid guid)
		{
			return (ChatPlaceItem)this._items[guid];
		}

		protected internal virtual void AddItem(ChatPlaceItem item)
		{
			// Hashtable.Add throws ArgumentException for a key already present, both for the guid
			// and for the user id.
			this._items.Add(item.ObjectGuid, item);

			ChatPlaceUser user = item as ChatPlaceUser;
			if (user != null)
			{
				_userids.Add(user.Identity.UniqueId, user);
			}
		}

		protected internal virtual void RemoveItem(ChatPlaceItem item)
		{
			this._items.Remove(item.ObjectGuid);

			ChatPlaceUser user = item as ChatPlaceUser;
			if (user != null)
			{
				_userids.Remove(user.Identity.UniqueId);
			}
		}

		public int GetUserCount()
		{
			return this._userids.Count;
		}

		/// <summary>
		/// Lookup ignores case and returns null when the id isn't present.
		/// </summary>
		public ChatPlaceUser FindUser(string userid)
		{
			return (ChatPlaceUser)this._userids[userid];
		}

		public ChatPlaceUser[] GetAllUsers()
		{
			ChatPlaceUser[] users = new ChatPlaceUser[_userids.Count];
			_userids.Values.CopyTo(users, 0);
			return users;
		}
		#endregion
		/* 
	 * Create and Validate Functions
	 */
		protected internal virtual ChatPlaceUser CreatePlaceUser(ChatConnection conn)
		{
			return new ChatPlaceUser(this, conn);
		}

		protected internal virtual void ValidateIdentity(ChatIdentity identity)
		{
		}

		/// <summary>
		/// Sanitizes html in place, then returns false with a localized errormsg at the first rule
		/// broken. Empty html becomes null. Moderators skip every check after the sanitizing.
		/// </summary>
		protected bool CheckMessage(ChatConnection conn, string text, ref string html, out string errormsg)
		{
			errormsg = null;
			if (html == "")
				html = null;

			if (html != null)
			{
				SafeHtmlWriter convertor = new SafeHtmlWriter();
				convertor.Sinks.Add(new HtmlSkipFilter());
				convertor.SanitizeHtml(html);

				html = convertor.ToString();
			}

			if (conn.PlaceUser.IsModerator)
			{
				return true;
			}

			int maxmsglen = this.Portal.GetProperty("MaxMSGLength", 10000);
			int maxwordlen = this.Portal.GetProperty("MaxWordLength", 100);
			// Limits are exclusive: with the default of 10000, a 9999-character message passes and
			// a 10000-character one fails. Words likewise fail at 100 characters.
			if (text.Length >= maxmsglen)
			{
				errormsg = conn.Strings.MsgExceededMaxLen + " (" + maxmsglen + ").";
				return false;
			}
            
			// Words are split on space and the listed punctuation, so "abc-def" counts as two
			// words of 3 characters each.
			string[] words = text.Split(new char[]{' ', '\\', '/', '-', '.', ',', '@', '#', '$', '?', '|'});
			if (words.Length >= 1)
			{
				for (int i = 0; i < words.Length; i++)
				{
					if (words[i].Length >= maxwordlen)
					{
						errormsg = conn.Strings.WordExceededMaxLen + " (" + maxwordlen + ").";
						return false;
					}
				}
			}

			IChatRule[] badwords = this.Portal.DataManager.GetBadWords();
			// With no rules configured, the message passes.
			if (badwords == null || badwords.Length == 0)
			{
				return true;
			}

			// Lower-cased for the Contains mode, which lowers its expression too; the regex modes
			// use IgnoreCase as well.
			text = text.ToLower();

			foreach (IChatRule r in badwords)
			{
				if (this.IsMatch(text, r))
				{
					// The matching rule's expression is appended to the error text.
					errormsg = conn.Strings.MsgMessageContainsBadWord + r.Expression;
					return false;
				}
			}

			return true;
		}

		private string MakeSafeNonReExpression(string data, bool haswild)
		{
			StringBuilder result = new StringBuilder();

			foreach (char c in data)
			{
				if (Char.IsLetterOrDigit(c))
				{
					result.Append(c);
				}
				else if (haswild && c == '*')
				{
					result.Append(".*");
				}
				else
				{
					result.Append("\\u");
					// A char has 16 bits, so its hex form has one to four digits, and the padding
					// below always makes exactly four.
					string code = ((int)c).ToString("X");
					if (code.Length == 1)
						result.Append("000");
					else if (code.Length == 2)
						result.Append("00");
					else if (code.Length == 3)
						result.Append("0");
					result.Append(code);
				}
			}

			return result.ToString();
		}

		/// <summary>
		/// Chosen by rule.Mode. Contains is a plain substring test, and Word wraps the escaped
		/// expression in \b boundaries. Wide keeps '*' as a wildcard and adds Singleline so ".*"
		/// spans newlines, while RegExp uses the expression as written. Any other mode throws.
		/// </summary>
		private bool IsMatch(string text, IChatRule rule)
		{
			if (rule.Mode == "Contains")
			{
				return (text.IndexOf(rule.Expression.ToLower()) != -1);
			}
				
			if (rule.Mode == "Word")
			{		
				System.Text.RegularExpressions.Regex reg = new System.Text.RegularExpressions.Regex(
					"\\b" + this.MakeSafeNonReExpression(rule.Expression, false) + "\\b",
					RegexOptions.IgnoreCase | RegexOptions.Compiled);

				return reg.IsMatch(text);
			}
			
			if (rule.Mode == "Wide")
			{
				System.Text.RegularExpressions.Regex reg = new System.Text.RegularExpressions.Regex(
					this.MakeSafeNonReExpression(rule.Expression, true),
					RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

				return reg.IsMatch(text);
			}
			
			if (rule.Mode == "RegExp")
			{
				System.Text.RegularExpressions.Regex reg = new System.Text.RegularExpressions.Regex(
					rule.Expression,
					RegexOptions.IgnoreCase | RegexOptions.Compiled);

				return reg.IsMatch(text);
			}

			throw new Exception("Invaild Expression Mode:" + rule.Mode);
		}
		/* 
		* Include Functions
	*/
		public void SendUpdatedMessage()
		{
			foreach (ChatConnection conn in this.GetAllConnections())
			{
				this.SendUpdatedMessage(conn);
			}
		}

		/// <summary>
		/// Sends two messages: PLACE_UPDATED with guid, name, title, location and the three flags
		/// as "1" or "0", then PLACE_AUTOAWAYMINUTE.
		/// </summary>
		public virtual void SendUpdatedMessage(ChatConnection conn)
		{
			this.Manager.PushSTCMessage(conn,
				"PLACE_UPDATED", null,
				(string) this.ObjectGuid,
				this.PlaceName, this.PlaceTitle, this.Location,
				this.Locked ? "1" : "0",
				this.AllowAnonymous ? "1" : "0",
				this.ModerateMode ? "1" : "0");
			this.Manager.PushSTCMessage(conn,
				"PLACE_AUTOAWAYMINUTE", null,
				this.AutoAwayMinute.ToString());
		}

		/// <summary>
		/// Empty defaults for subclasses to override, as ChatMessenger does for history loading and
		/// dispatch.
		/// </summary>
		protected internal virtual void SendInitializeMessages(ChatConnection conn)
		{}

        protected internal virtual void LoadHistoryMessages(ChatConnection conn)
		{}

		//Virtual Functions
		public virtual void Init()
		{}

		protected internal virtual void Maintain()
		{}
		
		protected internal virtual void DispatchMessage(ChatConnection conn, NameValueCollection nvc, string[] args)
		{}
		//Dump
		public virtual void Dump(XmlWriter writer)
		{}

		/// <summary>
		/// The loops walk the arrays returned by GetAllConnections and GetAllItems. Reading Manager
		/// here creates a manager if none existed yet.
		/// </summary>
		public override void Dispose()
		{
			foreach (ChatConnection conn in this.GetAllConnections())
			{
				conn.Dispose();
			}

			foreach (ChatPlaceItem item in this.GetAllItems())
			{
				item.Dispose();
			}

			this.Manager.Dispose();

			base.Dispose();
		}

		public virtual bool PreProcessCTSMessage(ChatConnection conn, string msgid, string[] args, NameValueCollection nvc)
		{
			return false;
		}

		public virtual void SendFileMessage(ChatConnection conn, ChatPlaceUser target, string filename,	long len, string filelink, string filemime)
		{
			// The text uses integer division and the HTML rounds up: for len 1500 the text reads
			// name(1) and the link reads name(2KB). Sizes are divided by 1000.
			string text = filename + "(" + (len / 1000).ToString("###,##0") + ")";
			string html = "<a target='_blank' href='" + HttpUtility.HtmlEncode(filelink) + "'>" + HttpUtility.HtmlEncode(filename) + "(" +
				Math.Ceiling(len / 1000.0f).ToString("###,##0") + "KB)</a>";
			// Image MIME types get an inline img tag before the link; the link and name are
			// HTML-encoded in both.
			if (filemime != null && filemime.ToLower().StartsWith("image/"))
			{
				html = "<img src='" + HttpUtility.HtmlEncode(filelink) + "' alt='" + HttpUtility.HtmlEncode(filename) + "' border='0' /><br/>" + html;
			}

			string targetid = null;
			string targetname = null;
			if (target != null)
			{
				targetid = target.Identity.UniqueId;
				targetname = target.DisplayName;
			}

			// Goes through the manager's user-message path with the five-slot args array, text and
			// html first, and no nvc. When target is null, the target fields are null too.
			this.Manager.HandleCTSUserMessage(conn, null, new string[]{text, html, targetid, targetname, null});
		}
	}
	#endregion

	#region class ChatPortalDataItem
	/// <summary>
	/// Requires a non-null portal and stamps each instance with a new ChatGuid and its creation
	/// time.
	/// </summary>
	public class ChatPortalDataItem : IDisposable
	{
		private ChatPortal _portal;
		private DateTime _createtime = DateTime.Now;
		private ChatGuid _id = new ChatGuid();

		public ChatPortalDataItem(ChatPortal portal)
		{
			if (portal == null)
			{
				throw new ArgumentNullException("portal");
			}

			_portal = portal;
		}

		public DateTime ObjectTime
		{
			get
			{
				return this._createtime;
			}
		}

		public ChatGuid ObjectGuid
		{
			get
			{
				return this._id;
			}
		}

		public ChatPortal Portal
		{
			get
			{
				return _portal;
			}
		}

		public virtual void Dispose()
		{}
	}
	#endregion
}
