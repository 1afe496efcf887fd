using System;

namespace ZalroRio
{
	/// <summary>
	/// Called for each stored channel message.
	/// </summary>
	public delegate void EachChannelMessage(DateTime date, string placename, string senderid, string sendername, string targetid, string targetname, bool whisper, string text, string html);

	/// <summary>
	/// Called for each stored instant message.
	/// </summary>
	public delegate void EachInstantMessage(DateTime date, string senderid, string sendername, string targetid, string targetname, bool offline, string text, string html);

	/// <summary>
	/// Values are explicit so they stay stable if stored or compared as integers.
	/// </summary>
	public enum ElementSkipMode
	{
		SkipNone = 0,
		SkipAll = 1,
		SkipElement = 2,
		SkipChildNodes = 3
	}

	/// <summary>
	/// Roles run from most privileged, 0 for Administrators, to Guests at 3.
	/// </summary>
	public enum EnumAvatarType
	{
		Administrators = 0,
		Managers = 1,
		Users = 2,
		Guests = 3
	}

	/// <summary>
	/// ZalroRio is 0, so it cannot be tested with a bitwise AND; compare it for equality instead.
	/// </summary>
	[Flags]
	public enum EnumChatLicense
	{
		ZalroRio = 0,
		CuteMessenger = 1,
		CuteLiveSupport = 2
	}
}
