/*
 * Sits between the portal and its IChatDataProvider, and most calls pass straight through. Logging
 * calls are queued as small handler objects and replayed against the provider only when Maintain
 * runs. User infos are kept in a TimedCache under the lower-cased id. Departments are cached until
 * a department change clears them. Rules are fetched whole from the provider and filtered and
 * sorted here on every call.
 */
using System;
using System.Collections;

namespace ZalroRio
{
	/// <summary>
	/// The portal's only way to its IChatDataProvider. The Async* calls are queued and handed to
	/// the provider by Maintain; user infos are kept one object per user id, so a change made on
	/// a place user's Info is the one UpdateUserInfo saves.
	/// </summary>
	public class ChatDataManager
	{
		private ChatPortal _portal;
		private IChatDataProvider _provider;
		/// <summary>
		/// Holds pending IAsyncDataHandler items in call order. Every access locks this list, so
		/// Enqueue and Maintain can run on different threads.
		/// </summary>
		private ArrayList _queue = new ArrayList();
		/// <summary>
		/// Keyed by lower-cased user id, so GetUserInfo hands out one shared info object per id
		/// while the entry lasts.
		/// </summary>
		private TimedCache _userinfos = new TimedCache(TimeSpan.FromMinutes(20), true);
		/// <summary>
		/// Null until the first read, and set back to null by every department change.
		/// </summary>
		private SupportDepartment[] _departments;

		public ChatDataManager(ChatPortal portal, IChatDataProvider provider)
		{
			_portal = portal;
			_provider = provider;
		}

		#region async
		/// <summary>
		/// Each handler stores the arguments of one Async* call so that Maintain can replay the
		/// call later against the provider.
		/// </summary>
		private class LogEventHandler : IAsyncDataHandler
		{
			private ChatPlace _place;
			private ChatIdentity _user;
			private string _category;
			private string _message;

			public LogEventHandler(ChatPlace place, ChatIdentity user, string category, string message)
			{
				_place = place;
				_user = user;
				_category = category;
				_message = message;
			}

			public void Process(IChatDataProvider provider)
			{
				provider.LogEvent(_place, _user, _category, _message);
			}
		}

		private class LogMessageHandler : IAsyncDataHandler
		{
			private ChatPlace _place;
			private ChatIdentity _sender;
			private ChatIdentity _target;
			private bool _whisper;
			private string _text;
			private string _html;

			public LogMessageHandler(ChatPlace place, ChatIdentity sender, ChatIdentity target, bool whisper, string text, string html)
			{
				_place = place;
				_sender = sender;
				_target = target;
				_whisper = whisper;
				_text = text;
				_html = html;
			}

			public void Process(IChatDataProvider provider)
			{
				provider.LogMessage(_place, _sender, _target, _whisper, _text, _html);
			}
		}

		private class LogInstantMessageHandler : IAsyncDataHandler
		{
			private ChatIdentity _sender;
			private string _targetid;
			private string _targetname;
			private bool _offline;
			private string _text;
			private string _html;

			public LogInstantMessageHandler(ChatIdentity sender, string targetid, string targetname, bool offline, string text, string html)
			{
				_sender = sender;
				_targetid = targetid;
				_targetname = targetname;
				_offline = offline;
				_text = text;
				_html = html;
			}

			public void Process(IChatDataProvider provider)
			{
				provider.LogInstantMessage(_sender, _targetid, _targetname, _offline, _text, _html);
			}
		}

		private class LogSupportMessageHandler : IAsyncDataHandler
		{
			private ChatPlace _place;
			private SupportSession _session;
			private string _type;
			private ChatIdentity _sender;
			private ChatIdentity _target;
			private string _text;
			private string _html;

			public LogSupportMessageHandler(ChatPlace place, SupportSession session, string type, ChatIdentity sender, ChatIdentity target, string text, string html)
			{
				_place = place;
				_session = session;
				_type = type;
				_sender = sender;
				_target = target;
				_text = text;
				_html = html;
			}

			public void Process(IChatDataProvider provider)
			{
				provider.LogSupportMessage(_place, _session, _type, _sender, _target, _text, _html);
			}
		}

		private void Enqueue(IAsyncDataHandler handler)
		{
			lock (_queue)
			{
				_queue.Add(handler);
			}
		}

		public void AsyncLogEvent(ChatPlace place, ChatIdentity user, string category, string message)
		{
			Enqueue(new LogEventHandler(place, user, category, message));
		}

		public void AsyncLogMessage(ChatPlace place, ChatIdentity sender, ChatIdentity target, bool whisper, string text, string html)
		{
			Enqueue(new LogMessageHandler(place, sender, target, whisper, text, html));
		}

		public void AsyncLogInstantMessage(ChatIdentity sender, string targetid, string targetname, bool offline, string text, string html)
		{
			Enqueue(new LogInstantMessageHandler(sender, targetid, targetname, offline, text, html));
		}

		public void AsyncLogSupportMessage(ChatPlace place, SupportSession session, string type, ChatIdentity sender, ChatIdentity target, string text, string html)
		{
			Enqueue(new LogSupportMessageHandler(place, session, type, sender, target, text, html));
		}

		/// <summary>
		/// Hands the queued work to the provider in order; a failing item is logged and the rest
		/// still run.
		/// </summary>
		public virtual void Maintain()
		{
			IAsyncDataHandler[] handlers;
			// The queue is copied and cleared under the lock, while the provider calls run outside
			// it. Slow storage therefore never blocks new Async* calls, and anything queued
			// meanwhile waits for the next Maintain.
			lock (_queue)
			{
				handlers = (IAsyncDataHandler[])_queue.ToArray(typeof(IAsyncDataHandler));
				_queue.Clear();
			}
			foreach (IAsyncDataHandler handler in handlers)
			{
				// Each item has its own try block. A failing write is reported through
				// ChatSystem.Instance.LogException and is not re-queued, while later items still
				// run.
				try
				{
					handler.Process(_provider);
				}
				catch (Exception ex)
				{
					ChatSystem.Instance.LogException(ex);
				}
			}
		}
		#endregion

		#region settings, portal, lobbies
		public string LoadSetting(string name)
		{
			return _provider.LoadSetting(name);
		}

		public void SaveSetting(string name, string data)
		{
			_provider.SaveSetting(name, data);
		}

		public IChatPortalInfo GetPortalInfo()
		{
			// The portal's info is looked up by the portal's own name.
			return _provider.GetPortalInfo(_portal.Name);
		}

		public void UpdatePortalInfo(IChatPortalInfo info)
		{
			_provider.UpdatePortalInfo(info);
		}

		public IChatLobby CreateLobbyInstance()
		{
			// New lobbies are AppLobby objects carrying its defaults, built without asking the
			// provider.
			return new AppLobby();
		}

		public void CreateLobby(IChatLobby lobby)
		{
			_provider.CreateLobby(lobby);
		}

		public void UpdateLobby(IChatLobby lobby)
		{
			_provider.UpdateLobby(lobby);
		}

		public void DeleteLobby(IChatLobby lobby)
		{
			_provider.DeleteLobby(lobby);
		}

		public IChatLobby GetLobby(int lobbyid)
		{
			return _provider.GetLobby(lobbyid);
		}

		public IChatLobby[] GetLobbies()
		{
			return _provider.GetLobbies();
		}
		#endregion

		#region rules
		public IChatRule CreateRuleInstance()
		{
			return new AppRule();
		}

		public void CreateRule(IChatRule rule)
		{
			_provider.CreateRule(rule);
		}

		public void UpdateRule(IChatRule rule)
		{
			_provider.UpdateRule(rule);
		}

		public void DeleteRule(IChatRule rule)
		{
			_provider.DeleteRule(rule);
		}

		public IChatRule GetRule(int ruleid)
		{
			return _provider.GetRule(ruleid);
		}

		/// <summary>
		/// Compares rules by their Sort.
		/// </summary>
		private class RuleSortComparer : IComparer
		{
			public int Compare(object x, object y)
			{
				// Orders rules by Sort, ascending. The casts throw if an item is not an IChatRule.
				return ((IChatRule)x).Sort.CompareTo(((IChatRule)y).Sort);
			}
		}

		/// <summary>
		/// The rules of one category, in sort order.
		/// </summary>
		public IChatRule[] GetRules(string category)
		{
			ArrayList list = new ArrayList();
			// Every rule is loaded from the provider on each call. Only those whose Category
			// equals the argument exactly, case included, are kept.
			foreach (IChatRule rule in _provider.GetRules())
			{
				if (rule.Category == category)
				{
					list.Add(rule);
				}
			}
			IChatRule[] rules = (IChatRule[])list.ToArray(typeof(IChatRule));
			// Array.Sort is not stable, so rules with equal Sort values may come back in any
			// order.
			Array.Sort(rules, new RuleSortComparer());
			return rules;
		}

		public IChatRule[] GetBadWords()
		{
			ArrayList list = new ArrayList();
			// Bad words are the enabled rules of category "BadWord", in sort order.
			foreach (IChatRule rule in GetRules("BadWord"))
			{
				if (!rule.Disabled)
				{
					list.Add(rule);
				}
			}
			return (IChatRule[])list.ToArray(typeof(IChatRule));
		}

		/// <summary>
		/// The first enabled IP rule, in sort order, whose expression matches the address decides:
		/// mode "Deny" refuses it, any other mode lets it in. No match lets it in.
		/// </summary>
		public bool CheckIP(string ipaddr)
		{
			// Example: suppose a rule with Sort 1 and Mode "Allow" and a rule with Sort 2 and Mode
			// "Deny" both match an address. The address is let in, because the lower Sort is
			// checked first. A disabled rule is skipped even when it matches.
			foreach (IChatRule rule in GetRules("IPRule"))
			{
				if (!rule.Disabled && IPChecker.TestIP(rule.Expression, ipaddr))
				{
					// Mode is compared with case-sensitive string equality, so a mode of "deny"
					// counts as letting the address in.
					return rule.Mode != "Deny";
				}
			}
			return true;
		}
		#endregion

		#region users
		public IChatUserInfo GetUserInfo(string userid)
		{
			// The id is lower-cased only for the cache key; the provider is asked with the id as
			// given. A null userid throws here.
			using (TimedCache.Iterator iter = new TimedCache.Iterator(_userinfos, userid.ToLower()))
			{
				if (iter.IsNotSet)
				{
					// The provider is called only when the cache has no entry for the key.
					iter.Value = _provider.GetUserInfo(userid);
				}
				return (IChatUserInfo)iter.Value;
			}
		}

		public void UpdateUserInfo(IChatUserInfo info)
		{
			// Writes at once rather than through the queue.
			_provider.UpdateUserInfo(info);
		}

		public bool IsAdministratorId(string userid)
		{
			// Administrator and member-name checks go to the ChatProvider for this portal, not to
			// the data provider.
			return ChatProvider.GetInstance(_portal).IsAdministrator(userid);
		}

		/// <summary>
		/// The registered user id for a name, or null.
		/// </summary>
		public string IsMemberDisplayName(string name)
		{
			return ChatProvider.GetInstance(_portal).GetRegisteredUserId(name);
		}

		public void AddContact(ChatIdentity identity, string userid)
		{
			EditList(identity, userid, true, true);
		}

		public void RemoveContact(ChatIdentity identity, string userid)
		{
			EditList(identity, userid, true, false);
		}

		public void AddIgnore(ChatIdentity identity, string userid)
		{
			EditList(identity, userid, false, true);
		}

		public void RemoveIgnore(ChatIdentity identity, string userid)
		{
			EditList(identity, userid, false, false);
		}

		// Contacts and ignores are user ids kept comma separated in the user info's Buildin lists.
		private void EditList(ChatIdentity identity, string userid, bool contacts, bool add)
		{
			// Reads through the cache, so the object edited here is the same shared info that
			// other holders of this user's info see.
			IChatUserInfo info = GetUserInfo(identity.UniqueId);
			string list = contacts ? info.BuildinContacts : info.BuildinIgnores;
			ArrayList items = new ArrayList();
			if (list != null && list != "")
			{
				// Example: list "a,B,c", userid "b", add true. "B" is dropped as a
				// case-insensitive match and "b" is appended, giving "a,c,b". With add false the
				// result is "a,c".
				foreach (string s in list.Split(','))
				{
					// Removing every existing match first keeps an id from appearing twice and
					// moves a re-added id to the end.
					if (String.Compare(s, userid, true) != 0)
					{
						items.Add(s);
					}
				}
			}
			if (add)
			{
				items.Add(userid);
			}
			// Removing the only entry stores null, not an empty string.
			list = items.Count == 0 ? null : String.Join(",", (string[])items.ToArray(typeof(string)));
			if (contacts)
			{
				info.BuildinContacts = list;
			}
			else
			{
				info.BuildinIgnores = list;
			}
			UpdateUserInfo(info);
		}
		#endregion

		#region messages
		public ChatMsgData[] LoadChannelHistoryMessages(string channelname, int maxcount, DateTime afterdate)
		{
			return _provider.LoadChannelHistoryMessages(channelname, maxcount, afterdate);
		}

		public ChatMsgData[] LoadInstantOfflineMessages(string targetid, DateTime time)
		{
			return _provider.LoadInstantOfflineMessages(targetid, time);
		}

		public void DeleteMessagesBeforeDays(int days)
		{
			_provider.DeleteMessagesBeforeDays(days);
		}

		public ChatMsgData[] GetMessages(string location, string placename, int pagesize, int pageindex, out int totalcount)
		{
			return _provider.GetMessages(location, placename, pagesize, pageindex, out totalcount);
		}
		#endregion

		#region support
		/// <summary>
		/// Kept until a department call of this manager changes them: IsAgent runs on every
		/// maintain pass for idle support connections.
		/// </summary>
		public SupportDepartment[] GetDepartments()
		{
			// The departments are loaded on first use only, so repeated IsAgent calls read the
			// provider once until a change clears the cache.
			if (_departments == null)
			{
				_departments = _provider.LoadDepartments();
			}
			return _departments;
		}

		/// <summary>
		/// An agent is a user listed in any department.
		/// </summary>
		public bool IsAgent(string userid)
		{
			foreach (SupportDepartment dept in GetDepartments())
			{
				foreach (SupportAgent agent in dept.Agents)
				{
					// User ids match ignoring case, and the first match in any department returns
					// true.
					if (String.Compare(agent.UserId, userid, true) == 0)
					{
						return true;
					}
				}
			}
			return false;
		}

		public void AddDepartment(string name)
		{
			// The cache is cleared before the provider call, so the next read reloads even if this
			// call throws.
			_departments = null;
			_provider.AddDepartment(name);
		}

		public void RenameDepartment(string departmentid, string newname)
		{
			_departments = null;
			// int.Parse throws FormatException for a non-numeric id, after the cache has already
			// been cleared.
			_provider.RenameDepartment(int.Parse(departmentid), newname);
		}

		public void RemoveDepartment(string departmentid)
		{
			_departments = null;
			_provider.RemoveDepartment(int.Parse(departmentid));
		}

		public void AddAgent(string departmentid, string userid)
		{
			_departments = null;
			_provider.AddAgent(int.Parse(departmentid), userid);
		}

		public void RemoveAgent(string departmentid, string userid)
		{
			_departments = null;
			_provider.RemoveAgent(int.Parse(departmentid), userid);
		}

		public void AddFeedback(SupportFeedback feedback)
		{
			_provider.AddFeedback(feedback);
		}

		public void UpdateFeedback(SupportFeedback feedback)
		{
			_provider.UpdateFeedback(feedback);
		}

		public void DeleteFeedback(int feedbackid)
		{
			_provider.DeleteFeedback(feedbackid);
		}

		public SupportFeedback[] LoadFeedbacks(bool history)
		{
			return _provider.LoadFeedbacks(history);
		}

		public SupportFeedback LoadFeedback(int feedbackid)
		{
			return _provider.LoadFeedback(feedbackid);
		}

		public void CreateSession(SupportSession session)
		{
			_provider.CreateSession(session);
		}

		public void UpdateSession(SupportSession session)
		{
			_provider.UpdateSession(session);
		}

		public SupportSession GetLastSession(string customerid)
		{
			return _provider.GetLastSession(customerid);
		}

		public SupportSession[] LoadCustomerSessions(string customerid)
		{
			return _provider.LoadCustomerSessions(customerid);
		}

		public SupportSession[] LoadAgentSessions(string agentid)
		{
			return _provider.LoadAgentSessions(agentid);
		}

		public void DeleteAgentSessions(DateTime start, DateTime endtime, string agentid, string departmentid, string customer, string email, string ipaddr, string culture)
		{
			_provider.DeleteAgentSessions(start, endtime, agentid, departmentid, customer, email, ipaddr, culture);
		}

		public SupportSession[] SearchAgentSessions(DateTime start, DateTime endtime, string agentid, string departmentid, string customer, string email, string ipaddr, string culture)
		{
			return _provider.SearchAgentSessions(start, endtime, agentid, departmentid, customer, email, ipaddr, culture);
		}

		public ChatMsgData[] LoadSessionMessages(int sessionid)
		{
			return _provider.LoadSessionMessages(sessionid);
		}

		public int GetCustomerSessionCount(string userid)
		{
			return _provider.GetCustomerSessionCount(userid);
		}

		public string GetCustomerData(string userid)
		{
			return _provider.GetCustomerData(userid);
		}

		public void SetCustomerData(string userid, string value)
		{
			_provider.SetCustomerData(userid, value);
		}

		public string GetSessionData(string sessionid)
		{
			SupportSession session = _provider.SelectSession(sessionid);
			// Returns null when the provider finds no session for the id.
			return session == null ? null : session.SessionData;
		}

		public void SetSessionData(string sessionid, string data)
		{
			SupportSession session = _provider.SelectSession(sessionid);
			// A missing session is ignored without error. Otherwise only SessionData changes
			// before the whole session is saved.
			if (session != null)
			{
				session.SessionData = data;
				_provider.UpdateSession(session);
			}
		}
		#endregion
	}
}
