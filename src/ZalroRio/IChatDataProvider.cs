/*
 * Declares the data-access contract the chat and support features use: settings, lobbies and
 * rules, user and portal info, message logs and history, support sessions and feedback,
 * departments and agents. It extends IDisposable, so a provider can be released with a using
 * block. Only signatures are given; storage, ordering and what a missing record returns are left
 * to each implementation.
 */
using System;

namespace ZalroRio
{
	/// <summary>
	/// Implements data access layer(DAL) of the chat systems.
	/// </summary>
	public interface IChatDataProvider : IDisposable
	{
		// Settings

		string LoadSetting(string name);
		void SaveSetting(string name, string data);

		
		// Lobbies

		void CreateLobby(IChatLobby lobby);
		void UpdateLobby(IChatLobby lobby);
		void DeleteLobby(IChatLobby lobby);

		void CreateRule(IChatRule rule);
		void UpdateRule(IChatRule rule);
		void DeleteRule(IChatRule rule);

		IChatLobby GetLobby(int lobbyid);
		IChatLobby[] GetLobbies();

		IChatRule GetRule(int ruleid);
		IChatRule[] GetRules();
		
		
		
		// UserInfo
		
		IChatUserInfo GetUserInfo(string userid);
		void UpdateUserInfo(IChatUserInfo info);
		
		
		
		// PortalInfo
		
		IChatPortalInfo GetPortalInfo(string portalname);
		void UpdatePortalInfo(IChatPortalInfo info);
		
		
		
		// Messages
		
		void LogEvent(ChatPlace place, ChatIdentity user, string category, string message);
		void LogMessage(ChatPlace place, ChatIdentity sender, ChatIdentity target, bool whisper, string text, string html);
		/// <summary>
		/// Unlike LogMessage, the target here is a plain id and name rather than a ChatIdentity.
		/// </summary>
		void LogInstantMessage(ChatIdentity sender, string targetid, string targetname, bool offline, string text, string html);
		
		ChatMsgData[] LoadChannelHistoryMessages(string channelname, int maxcount, DateTime afterdate);
		ChatMsgData[] LoadInstantOfflineMessages(string targetid, DateTime time);
		ChatMsgData[] LoadInstantMessages(string ownerid, string targetid, bool offlineOnly, int maxid, int pagesize);
		void DeleteInstantMessages(string ownerid, string targetid);
		
		
		
		// Sessions, Feedbacks
		
		void LogSupportMessage(ChatPlace place, SupportSession session, string type, ChatIdentity sender, ChatIdentity target, string text, string html);
		
		void AddFeedback(SupportFeedback feedback);
		void UpdateFeedback(SupportFeedback feedback);
		void DeleteFeedback(int feedbackid);
		
		SupportFeedback[] LoadFeedbacks(bool history);
		SupportFeedback LoadFeedback(int feedbackid);
		
		void CreateSession(SupportSession session);
		void UpdateSession(SupportSession session);

		/// <summary>
		/// Sessions are selected here by a string id, while LoadSessionMessages takes an int
		/// session id.
		/// </summary>
		SupportSession SelectSession(string sessionid);
		SupportSession GetLastSession(string customerid);
		SupportSession[] LoadCustomerSessions(string customerid);
		SupportSession[] LoadAgentSessions(string agentid);
		/// <summary>
		/// DeleteAgentSessions and SearchAgentSessions take the same eight filter parameters in the
		/// same order.
		/// </summary>
		void DeleteAgentSessions(DateTime start, DateTime endtime, string agentid, string departmentid, string customer, string email, string ipaddr, string culture);
		SupportSession[] SearchAgentSessions(DateTime start, DateTime endtime, string agentid, string departmentid, string customer, string email, string ipaddr, string culture);
		
		ChatMsgData[] LoadSessionMessages(int sessionid);
		
		
		
		// Departments
		
		SupportDepartment[] LoadDepartments();
		
		void AddDepartment(string name);
		void RenameDepartment(int departmentid, string newname);
		void RemoveDepartment(int departmentid);
		void AddAgent(int departmentid, string userid);
		void RemoveAgent(int departmentid, string userid);
		
		
		
		// Misc
		int GetCustomerSessionCount(string userid);
		string GetCustomerData(string userid);
		void SetCustomerData(string userid, string value);
		
		/// <summary>
		/// days is an int count, while LoadChannelHistoryMessages takes a DateTime instead.
		/// </summary>
		void DeleteMessagesBeforeDays(int days);
		
		/// <summary>
		/// totalcount is an out parameter, so every implementation must assign it before returning,
		/// even when the array is empty.
		/// </summary>
		ChatMsgData[] GetMessages(string location, string placename, int pagesize, int pageindex, out int totalcount);
		
	}
}
