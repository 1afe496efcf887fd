using System;
using System.Collections.Specialized;

namespace ZalroRio
{
	/// <summary>
	/// Abstract class for all channels.
	/// </summary>
	public abstract class ChatChannel : ChatPlace
	{
		/// <summary>
		/// Maximum 400 online users in one channel.
		/// </summary>
		public override int MaxOnlineCount { get { return 400;	} }

		/// <summary>
		/// Analyse the message sent by the client, examine if it contains private info or not, check whether the speed is OK.
		/// </summary>
		/// <param name="conn"></param>
		/// <param name="nvc">An NVC object that contains misc information. The possible key can be found in class Chat.ParameterName</param>
		/// <param name="args">Argument list: text, html, target, extension and the whisper flag ("1" for a whisper).
		/// </param>
		protected internal override void DispatchMessage(ChatConnection conn, NameValueCollection nvc, string[] args)
		{
			// args must hold at least five entries, or indexing throws.
			string text = args[ 0 ];
			string html = args[ 1 ];
			string targetStr = args[2];
			string extension = args[3];
			bool whisper = args[ 4 ] == "1";

			string errormsg;
			// CheckMessage may rewrite html. On failure, errormsg is sent back as the error
			// text.
			if (! CheckMessage(conn, text, ref html, out errormsg))
			{
				Manager.PushSTCMessage(
					conn, "SYS_ERROR_MESSAGE", null, new string[] { errormsg } );
				return;
			}

			ChatPlaceUser target = null;
			if( targetStr != null && targetStr.Length != 0 )
			{
				target = FindUser( targetStr );
				// A user this sender cannot see gets the same INVALIDTARGET error as a missing
				// one, so the reply does not reveal that the user is present.
				if( target == null || ! target.IsVisibleConnection(conn) )
				{
					Manager.PushSTCMessage(
						conn,
						"SYS_ERROR_MESSAGE",
						null,
						new string[] { "INVALIDTARGET" } );
					return;
				}
			}
			
			// Besides rejecting a whisper with no recipient, this guarantees target is non-null
			// where the whisper is delivered.
			if( whisper && target == null )
			{ // whisper to nobody?
				Manager.PushSTCMessage(
					conn,
					"SYS_ERROR_MESSAGE",
					null,
					new string[] { "INVALIDTARGET" } );				
				return;
			}

			if (conn.PlaceUser.AppearOffline)
			{
				Manager.PushSTCMessage(conn, "SYS_ERROR_MESSAGE", null, new string[] { "You cannot send a message when your status is offline."});
				return;
			}

			ChatIdentity target_identity = null;
			if( target != null )
				target_identity = target.Identity;

			string msg_type = "USER_MESSAGE";
			if( nvc != null && nvc[ "Emotion" ] != null )
				msg_type = "USER_DOEMOTE";

			string msg = ChatUtility.JoinToMsg( msg_type, nvc,
				(string)conn.PlaceUser.ObjectGuid, conn.PlaceUser.Identity.UniqueId, conn.PlaceUser.DisplayName,
				text,
				html,
				targetStr,
				extension,
				whisper ? "1" : "0",
				DateTime.Now.ToUniversalTime().Ticks.ToString()
				);

			// The sender also receives its own whisper as an echo.
			if( whisper )
			{				
				Manager.PushSTCMessage( target.Connection, msg );
				Manager.PushSTCMessage( conn, msg );
			}
			else					
				conn.PlaceUser.PushSTCMessageToRelativeConnections( msg );

			// Logged only after delivery. target_identity stays null for public messages.
			LogMessage( conn, target_identity, whisper, text, html );
		}

		protected virtual void LogMessage( ChatConnection conn, ChatIdentity targetidentity, bool whisper, string text, string html )
		{
			Portal.DataManager.AsyncLogMessage(
				this,
				conn.Identity,
				targetidentity,
				whisper,
				text,
				html );
		}

		public ChatChannel( ChatPortal portal, string name ) : base( portal, name )
		{			
		}
	}
}
