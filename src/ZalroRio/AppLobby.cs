/*
 * Holds one lobby's settings in plain fields behind get/set properties. No setter checks its
 * value, so null, negative or zero values are stored exactly as given.
 */
using System;

namespace ZalroRio
{
	/// <summary>
	/// Plain data holder for one lobby; the providers set LobbyId when they read or create one.
	/// The defaults are those of a new ChatPlace.
	/// </summary>
	[Serializable()]
	public class AppLobby : IChatLobby
	{
		/// <summary>
		/// Stays -1 until the LobbyId setter assigns a value.
		/// </summary>
		private int _lobbyid=-1;
		/// <summary>
		/// String settings start as empty strings rather than null, so a new lobby's text
		/// properties can be read without null checks unless a setter later assigns null.
		/// </summary>
		private string _title="";
		private string _topic="";
		private string _announcement="";
		/// <summary>
		/// This limit and the two minute limits below start at int.MaxValue, the top of the int
		/// range, rather than at zero.
		/// </summary>
		private int _maxonlinecount=int.MaxValue;
		/// <summary>
		/// A new lobby starts with Locked false and AllowAnonymous true.
		/// </summary>
		private bool _locked=false;
		private bool _allowanonymous=true;
		private string _password="";
		private string _description="";
		private string _avatarchaturl="";
		private string _integration="";
		private string _managerlist="";
		private int _maxidleminute=int.MaxValue;
		private int _autoawayminute=int.MaxValue;
		/// <summary>
		/// Both history settings start at 20. HistoryDay is a count of days, not a date.
		/// </summary>
		private int _historycount=20;
		private int _historyday=20;
		/// <summary>
		/// SortIndex starts at 0 and IsAvatarChat starts as false.
		/// </summary>
		private int _sortindex=0;
		private bool _isavatarchat=false;

		public int LobbyId
		{
			get
			{
				return _lobbyid;
			}
			set
			{
				_lobbyid = value;
			}
		}

		public string Title
		{
			get
			{
				return _title;
			}
			set
			{
				_title = value;
			}
		}

		public string Topic
		{
			get
			{
				return _topic;
			}
			set
			{
				_topic = value;
			}
		}

		public string Announcement
		{
			get
			{
				return _announcement;
			}
			set
			{
				_announcement = value;
			}
		}

		public int MaxOnlineCount
		{
			get
			{
				return _maxonlinecount;
			}
			set
			{
				_maxonlinecount = value;
			}
		}

		public bool Locked
		{
			get
			{
				return _locked;
			}
			set
			{
				_locked = value;
			}
		}

		public bool AllowAnonymous
		{
			get
			{
				return _allowanonymous;
			}
			set
			{
				_allowanonymous = value;
			}
		}

		public string Password
		{
			get
			{
				return _password;
			}
			set
			{
				_password = value;
			}
		}

		public string Description
		{
			get
			{
				return _description;
			}
			set
			{
				_description = value;
			}
		}

		public string AvatarChatURL
		{
			get
			{
				return _avatarchaturl;
			}
			set
			{
				_avatarchaturl = value;
			}
		}

		public string Integration
		{
			get
			{
				return _integration;
			}
			set
			{
				_integration = value;
			}
		}

		public string ManagerList
		{
			get
			{
				return _managerlist;
			}
			set
			{
				_managerlist = value;
			}
		}

		public int MaxIdleMinute
		{
			get
			{
				return _maxidleminute;
			}
			set
			{
				_maxidleminute = value;
			}
		}

		public int AutoAwayMinute
		{
			get
			{
				return _autoawayminute;
			}
			set
			{
				_autoawayminute = value;
			}
		}

		public int HistoryCount
		{
			get
			{
				return _historycount;
			}
			set
			{
				_historycount = value;
			}
		}

		public int HistoryDay
		{
			get
			{
				return _historyday;
			}
			set
			{
				_historyday = value;
			}
		}

		public int SortIndex
		{
			get
			{
				return _sortindex;
			}
			set
			{
				_sortindex = value;
			}
		}

		public bool IsAvatarChat
		{
			get
			{
				return _isavatarchat;
			}
			set
			{
				_isavatarchat = value;
			}
		}
	}
}
