/*
 * Describes a lobby's settings as the provider's CreateLobby, UpdateLobby and GetLobby exchange
 * them. LobbyId is the only read-only member; every other property has both a getter and a setter.
 */
namespace ZalroRio
{
	/// <summary>
	/// Represents the structure of a chat lobby.
	/// </summary>
	public interface IChatLobby
	{
		//readonly
		int	 LobbyId { get; }

		//writable
		string	Title
        {
            get;
            set;
        }
		string	Topic
        {
            get;
            set;
        }
		string	Announcement
        {
            get;
            set;
        }
		int		MaxOnlineCount
        {
            get;
            set;
        }
		bool	Locked
        {
            get;
            set;
        }
		bool	AllowAnonymous
        {
            get;
            set;
        }
		/// <summary>
		/// Password is a plain string property, with no separate member on the interface for
		/// checking it.
		/// </summary>
		string	Password
        {
            get;
            set;
        }
		string	Description
        {
            get;
            set;
        }
		string	AvatarChatURL
        {
            get;
            set;
        }
		string	Integration
        {
            get;
            set;
        }
		/// <summary>
		/// ManagerList is one string rather than a collection, so any list format is up to the
		/// implementation.
		/// </summary>
		string	ManagerList
        {
            get;
            set;
        }
		int		MaxIdleMinute
        {
            get;
            set;
        }
		int		AutoAwayMinute
        {
            get;
            set;
        }
		int		HistoryCount
        {
            get;
            set;
        }
		int		HistoryDay
        {
            get;
            set;
        }
		int		SortIndex
        {
            get;
            set;
        }
        bool IsAvatarChat
        {
            get;
            set;
        }
		
		
	}
}
