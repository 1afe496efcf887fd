using System;
using System.Collections;

namespace ZalroRio
{
	/// <summary>
	/// What the client keeps between requests: ConnectionId is null until it has connected.
	/// </summary>
	[Serializable]
	public class ChatCookie
	{
		public ChatGuid ConnectionId;
		public Guid ConnectionKey;
		public int ResponseId;
		public string GuestName;
		public string Password;
	}

	[Serializable]
	public class ChatResponse
	{
		public string ReturnCode;
		public string ServerMessage;
		public ChatCookie Cookie;
		public int QueuePosition;
		public ArrayList Messages;
	}

	/// <summary>
	/// A stored channel, instant or support message.
	/// </summary>
	[Serializable]
	public class ChatMsgData
	{
		public int MessageId;
		public DateTime Time;
		public string Location;
		public string PlaceName;
		public string Sender;
		public string SenderId;
		public string Target;
		public string TargetId;
		public bool Whisper;
		public bool Offline;
		public string Text;
		public string Html;
	}
}
