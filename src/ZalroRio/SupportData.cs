/*
 * Plain records of the support desk: sessions, customer feedback, departments and their agents,
 * with public fields and no logic.
 */
using System;

namespace ZalroRio
{
	/// <summary>
	/// [Serializable] lets BinaryFormatter, which ClusterSupport uses for the arguments and results
	/// of cluster calls, write these objects.
	/// </summary>
	[Serializable]
	public class SupportSession
	{
		public int SessionId;
		public DateTime BeginTime;
		public DateTime ActiveTime;
		public int DepartmentId;
		public string AgentUserId;
		public string CustomerId;
		public string DisplayName;
		public string Email;
		public string IPAddress;
		public string Culture;
		public string Platform;
		public string Browser;
		public int AgentRating;
		public string SessionData;
		public string Url;
		public string Referrer;
	}

	[Serializable]
	public class SupportFeedback
	{
		public int FeedbackId;
		public DateTime FbTime;
		public string CustomerId;
		public string Name;
		public string DisplayName;
		public string Email;
		public string Title;
		public string Content;
		public string Comment;
		public string CommentBy;
	}

	/// <summary>
	/// The providers leave Agents unset for a department without agents, so it starts empty.
	/// </summary>
	[Serializable]
	public class SupportDepartment
	{
		/// <summary>
		/// Its ToString() is the department id that SetupAdministratorAgent passes to AddAgent.
		/// </summary>
		public int DepartmentId;
		public string Name;
		public SupportAgent[] Agents = new SupportAgent[0];
	}

	[Serializable]
	public class SupportAgent
	{
		public string UserId;
		public SupportDepartment Department;
	}
}
