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
		public int LobbyId { get; set; } = -1;
		public string Title { get; set; } = "";
		public string Topic { get; set; } = "";
		public string Announcement { get; set; } = "";
		public int MaxOnlineCount { get; set; } = 2147483647;
		public bool Locked { get; set; }
		public bool AllowAnonymous { get; set; } = true;
		public string Password { get; set; } = "";
		public string Description { get; set; } = "";
		public string AvatarChatURL { get; set; } = "";
		public string Integration { get; set; } = "";
		public string ManagerList { get; set; } = "";
		public int MaxIdleMinute { get; set; } = 2147483647;
		public int AutoAwayMinute { get; set; } = 2147483647;
		public int HistoryCount { get; set; } = 20;
		public int HistoryDay { get; set; } = 20;
		public int SortIndex { get; set; }
		public bool IsAvatarChat { get; set; }
	}
}
