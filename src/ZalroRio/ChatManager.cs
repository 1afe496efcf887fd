/*
 * Runs one chat place's connection life cycle: Connect admits a client, BeginSyncData/EndSyncData
 * serve its polls, client-to-server commands are dispatched to handlers, and Maintain sweeps idle
 * and expired state. Connect checks the license and the identity, handles a reconnect by moving
 * the existing place user onto a new connection, and may park the new connection in a capacity
 * queue. A sync runs the client's messages through SafeHandleCTSMessage and then returns the
 * pending server messages, either at once or later through the ChatSystem queue. State shared
 * across calls is the bound place, a license cached after its first successful check, and the
 * queue list. Items in the place are notified oldest-first when a connection is added and
 * newest-first when one is closed. TRACE is defined so that the Trace.WriteLine call in
 * EndSyncData is compiled in.
 */
#define TRACE
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Web;
using System.Diagnostics;

namespace ZalroRio
{
	/// <summary>
	/// Each instance is bound to the place given to its constructor, and every operation acts on
	/// that place and its portal.
	/// </summary>
	public class ChatManager : ChatPortalDataItem
	{
		ChatPlace m_Place;
		public ChatManager(ChatPlace place):base(place.Portal)
		{
			m_Place=place;
		}
		
		public ChatPlace Place
		{
			get{return m_Place;}
		}

		/// <summary>
		/// Only outcomes other than READY are logged here. A successful admission is logged as
		/// CONNECTION/READY by AddPlaceConnection.
		/// </summary>
		public ChatResponse Connect(ChatIdentity identity,ChatCookie cookie,NameValueCollection nvc)
		{
			ChatResponse res=InternalConnect(identity,cookie,nvc);
			if(res.ReturnCode!="READY")
			{
				Portal.DataManager.AsyncLogEvent(Place,identity,"CONNECTION",res.ReturnCode);
			}
			return res;
		}

		/// <summary>
		/// The license check runs only while m_License is null, so once a check succeeds no later
		/// connect repeats it.
		/// </summary>
		ChatLicense m_License;
		LicenseChecker m_LicenseChecker = new LicenseChecker();

		/// <summary>
		/// The response reuses the caller's cookie object, so setting the connection id and key
		/// below also changes the caller's cookie. The return codes are ERROR, KICK, NEEDLOGIN,
		/// NEEDPASSWORD, IDEXISTS, LIMITED, LOCKED, INQUEUE and READY.
		/// </summary>
		protected virtual ChatResponse InternalConnect(ChatIdentity identity,ChatCookie cookie,NameValueCollection nvc)
		{
			if(identity==null)throw new ArgumentNullException("identity");

			// Computed once because moderators skip the connection limits, the lock check and the
			// capacity queue below.
			bool isModer = Place.IsModerator(identity);
            
			ChatResponse res=new ChatResponse();
			res.Cookie = cookie;
			res.ReturnCode="READY";

			// The check is skipped when there is no current HTTP context. The license kind is
			// picked from the place type first and its Location second.
			if(m_License==null && HttpContext.Current!=null)
			{
				try
				{					
					if(Place is ChatMessenger)
					{
						m_License = m_LicenseChecker.CheckMessengerLicense();
					}
					else if(Place is SupportAgentChannel)
					{
						m_License = m_LicenseChecker.CheckSupportLicense();
					}
					else if(Place.Location=="Support")
					{
						m_License = m_LicenseChecker.CheckSupportLicense();
					}
					else if(Place.Location=="Private")
					{
						// A Private place accepts either a general or a messenger license. If both
						// checks throw, the combined message is what reaches the client.
						try
						{
							m_License = m_LicenseChecker.CheckGeneralLicense();
						}
						catch
						{
							try
							{
								m_License = m_LicenseChecker.CheckMessengerLicense();
							}
							catch
							{
								throw new Exception("Messenger or ZalroRio license file not found!");
							}
						}
					}
					else
					{
						m_License = m_LicenseChecker.CheckGeneralLicense();
					}
				}
				catch(Exception ex)
				{
					ChatSystem.Instance.LogException(ex);
					res.ReturnCode="ERROR";	
					res.ServerMessage=ex.Message;
					return res;
				}
			}

			// CheckMemberIdentity reports through res; any code other than READY ends the connect.
			CheckMemberIdentity(identity,res);
			if(res.ReturnCode!="READY") {return res;}

			// A null or empty stored display name is filled from the place and saved before the
			// user joins.
			IChatUserInfo info = Portal.DataManager.GetUserInfo(identity.UniqueId);
			if(info.DisplayName==null || info.DisplayName=="")
			{
				info.DisplayName = Place.GetDisplayName(identity);
				Portal.DataManager.UpdateUserInfo(info);
			}
			//reconnect			
			ChatPlaceUser old = Place.FindUser(identity.UniqueId);

			int queuepos;
			ChatConnection conn=null;

			// Reconnect path for a user already in the place. A messenger connection is marked
			// ONLINE and replaced. Any other connection activated under 10 seconds ago refuses the
			// newcomer: activated 4 s ago gives IDEXISTS, while 30 s ago closes it with OVERRIDE,
			// which keeps the place user for reuse.
			if(old!=null)
			{
				if(old.Connection is MessengerConnection)
				{
					old.OnlineStatus="ONLINE";
					UpdatePlaceItem(old);					
				}
				else if((DateTime.Now-old.Connection.ActivateTime).TotalSeconds<10)
				{
					res.ReturnCode="IDEXISTS";
					return res;
				}
				ClosePlaceConnection(old.Connection,"OVERRIDE");
			}
			else
			{
				// New-user path: non-moderators get LIMITED once the system-wide or portal
				// connection count reaches 1200000.
				if(!isModer)
				{
					if(ChatSystem.Instance.GetSystemConnectionCount() >= 1200000)
					{
						res.ReturnCode="LIMITED";
						return res;
					}
					if(Portal.GetConnectionCount() >= 1200000)
					{
						res.ReturnCode="LIMITED";
						return res;
					}
				}

				// A queued connection for this identity is reused only if the portal still holds
				// it. Otherwise it is dropped from the queue and a fresh connection is accepted
				// below.
				conn=FindQueueConnection(identity);
				if(conn!=null && Portal.FindConnection(conn.ObjectGuid)==null)
				{
					RemoveQueueConnection(conn);
					conn=null;
				}

				// A locked place admits a non-moderator only while some moderator is present. Such
				// a user then joins unmoderated through ConnectRequireModerate.
				if(Place.Locked && !isModer && !CheckHasModerator())
				{
					res.ReturnCode="LOCKED";
					return res;
				}
			}

			if(conn==null)
			{
				conn=Portal.AcceptConnection(identity);
			}

			// The id and key go back in the cookie so later Disconnect and sync calls can find
			// this connection and verify it.
			res.Cookie.ConnectionId=conn.ObjectGuid;
			res.Cookie.ConnectionKey = conn.ConnectionKey;
			bool appearOffline = false;
			string onlinewhat = null;
			// AppearOffline=1 takes precedence over OnlineStatus. On the new-user path the status
			// text is then not applied at all.
			if(nvc!=null)
			{
				if(nvc["AppearOffline"]== "1")
				{
					appearOffline = true;
				}
				onlinewhat = StripScriptText(nvc["OnlineStatus"]);
			}

			// On reconnect the new connection takes over the existing user object, so the user
			// item never leaves the place. Only a presence change is pushed.
			if(old!=null)
			{
				SwitchConnectionUser(conn,old);
				AddPlaceConnection(conn);
				if(appearOffline)
				{
					old.AppearOffline = true;
					UpdatePlaceItem(old);
				}
				else if(onlinewhat!=null)
				{
					old.OnlineStatus = onlinewhat;
					UpdatePlaceItem(old);
				}
			}
			else
			{
				// QueueConnection returns a negative value when there is room. A position of 0 or
				// more ends the call with INQUEUE, and the cookie already carries the connection
				// id for the retry.
				if(!isModer && !IgnorePlaceQueue(identity))
				{
					queuepos = QueueConnection(conn);
					if(queuepos>=0)
					{
						res.ReturnCode="INQUEUE";
						res.QueuePosition = queuepos;
						return res;
					}
				}
				// Once admitted, a connection that was queued must leave the queue so it no longer
				// counts against capacity.
				RemoveQueueConnection(conn);

				// Order matters: InitUser creates the PlaceUser that InitConnect,
				// AddPlaceConnection and AddPlaceItem all use, and the item is added last so other
				// connections learn of a fully set-up user.
				conn.InitUser(Place);
				bool moderate = ConnectRequireModerate(conn);
				conn.PlaceUser.InitConnect(appearOffline,moderate);
				if(!appearOffline && onlinewhat!=null)
				{
					conn.PlaceUser.OnlineStatus = onlinewhat;
				}
				AddPlaceConnection(conn);
				AddPlaceItem(conn.PlaceUser);
			}

			res.ReturnCode="READY";
			return res;
		}

		/// <summary>
		/// Admits a messenger connection without queueing or moderation and marks it PARTIAL. The
		/// status is set before AddPlaceItem so others first see it as PARTIAL.
		/// </summary>
		internal void AddPartialConnection(MessengerConnection conn)
		{
			conn.InitUser(Place);
			conn.PlaceUser.InitConnect(false,false);			
			AddPlaceConnection(conn);
			conn.PlaceUser.OnlineStatus="PARTIAL";
			AddPlaceItem(conn.PlaceUser);
			return;
			
		}

		/// <summary>
		/// The link is set both ways so the user and the connection point at each other, and the
		/// two ids are logged as "connection:user".
		/// </summary>
		public virtual void SwitchConnectionUser(ChatConnection conn,ChatPlaceUser placeuser)
		{
			placeuser.SwitchConnection(conn);
			conn.SwitchUser(placeuser);
			Portal.DataManager.AsyncLogEvent(Place,conn.Identity,"SWITCHCONNECTIONUSER",(string)conn.ObjectGuid+":"+(string)placeuser.ObjectGuid);
		}

		/// <summary>
		/// The portal's Announcement, when non-empty, is pushed before the place's own
		/// initialization messages. This runs only for moderated users.
		/// </summary>
		protected virtual void SendInitializeMessages(ChatConnection conn)
		{
			string announce = Portal.GetProperty("Announcement");
			if(announce!=null && announce!="")
			{
				PushSTCMessage(conn,"SYS_INFO_MESSAGE",null,announce);
			}
			Place.SendInitializeMessages(conn);
		}

		/// <summary>
		/// Disconnect checks run in order: a missing id gives ERROR, an unknown id gives
		/// NOCONNECTION, an identity that differs under != gives INVALIDIDENTITY, and a wrong key
		/// gives NOCONNECTION with "key". A connection that was only queued is removed from the
		/// queue and reported READY without closing it in the portal.
		/// </summary>
		public virtual ChatResponse Disconnect(ChatIdentity identity,ChatCookie cookie)
		{
			if(identity==null)throw new ArgumentNullException("identity");
			
			ChatResponse res= new ChatResponse();		
			res.Cookie = cookie;
			res.ReturnCode="READY";

			if(cookie.ConnectionId==null)
			{
				res.ReturnCode="ERROR";
				res.ServerMessage="Argument null:ConnectionId";
				return res;
			}

			ChatConnection conn=Portal.FindConnection(cookie.ConnectionId);
			if(conn==null)
			{
				res.ReturnCode="NOCONNECTION";
				return res;
			}

			if(identity!=conn.Identity)
			{
				res.ReturnCode="ERROR";
				res.ServerMessage="INVALIDIDENTITY";
				return res;
			}

			if(conn.ConnectionKey!=cookie.ConnectionKey)
			{
				res.ReturnCode="NOCONNECTION";
				res.ServerMessage="key";
				return res;
			}

			RemoveQueueConnection(conn);

			if(Place.FindConnection(conn.ObjectGuid)==null)
			{
				res.ReturnCode="READY";
				return res;
			}

			ClosePlaceConnection(conn,"BYCLIENT");
			Portal.CloseConnection(conn,"BYCLIENT");
			res.ReturnCode="READY";
			return res;
		}

		/// <summary>
		/// The response rides inside the PortalAsyncResult. Identity checks happen here, and the
		/// key is checked later by CheckConnection inside PreSyncData.
		/// </summary>
		public IAsyncResult BeginSyncData(ChatIdentity identity,ChatCookie cookie,string[] ctsmessages,NameValueCollection nvc,AsyncCallback cb,object state)
		{
			if(identity==null)throw new ArgumentNullException("identity");

			ChatSystem.Instance.RecordCall();
			ChatResponse res = new ChatResponse();
			res.Cookie=cookie;
			res.ReturnCode="READY";

			PortalAsyncResult aresult = new PortalAsyncResult(Portal,res,state);
			aresult.Callback = cb;
												
			if(cookie.ConnectionId==null)
			{
				res.ReturnCode="ERROR";
				res.ServerMessage="Argument null:ConnectionId";
			}
			else
			{
				ChatConnection conn=Portal.FindConnection(res.Cookie.ConnectionId);
				if(conn==null)
				{
					res.ReturnCode="NOCONNECTION";
					res.ServerMessage="conn-"+(string)res.Cookie.ConnectionId;
				}
				else
				{
					if(identity!=conn.Identity)
					{
						res.ReturnCode="ERROR";
						res.ServerMessage="INVALIDIDENTITY";
					}
					else
					{
						PreSyncData(conn,res,ctsmessages);
						if(res.ReturnCode=="READY")
						{
							bool hasmessage=false;
							if(nvc!=null && nvc["HASMESSAGE"]=="1")
							{
								hasmessage=true;
							}
							// The answer is deferred only when the client did not flag HASMESSAGE,
							// the user may wait, and ChatSystem accepts the result. The result is
							// then marked pending and PostSyncData runs later in
							// SyncCallbackState.
							if(!hasmessage && ShouldQueueSync(conn.PlaceUser) && ChatSystem.Instance.TryEnqueue(aresult))
							{
								SyncCallbackState callbackState = new SyncCallbackState();
								callbackState.manager = this;
								callbackState.res = res;
								callbackState.conn = conn;
								aresult.MarkPending();
								aresult.CompleteCallback = new AsyncCallback(callbackState.CompleteCallback);
								return aresult;
							}
							else
							{
								PostSyncData(conn,res);								
							}
						}
					}
				}
			}
			
			// Every path that was not deferred, error paths included, runs the callback
			// synchronously here before returning.
			if(aresult.Callback!=null)
			{
				aresult.Callback(aresult);
			}
			
			return aresult;
		}

		/// <summary>
		/// Holds what PostSyncData needs at deferred completion. An exception there is logged and
		/// stored in Error so that EndSyncData rethrows it.
		/// </summary>
		private class SyncCallbackState
		{
			public ChatManager manager;
			public ChatConnection conn;
			public ChatResponse res;
			public void CompleteCallback(IAsyncResult result)
			{
				PortalAsyncResult aresult=(PortalAsyncResult)result;
				try
				{
					manager.PostSyncData(conn,res);
				}
				catch(Exception ex)
				{
					ChatSystem.Instance.LogException(ex);
					aresult.Error = ex;
				}
			}
		}

		/// <summary>
		/// By default moderators are always answered immediately and everyone else may be held in
		/// the ChatSystem queue.
		/// </summary>
		protected virtual bool ShouldQueueSync(ChatPlaceUser user)
		{
			if(user.IsModerator){return false;}
			return true;
		}

		/// <summary>
		/// Throws if the result is not yet complete, and wraps any error stored by the deferred
		/// PostSyncData.
		/// </summary>
		public ChatResponse EndSyncData(IAsyncResult ar)
		{
			PortalAsyncResult aresult=(PortalAsyncResult)ar;	
			if(!aresult.CompletedSynchronously)
			{
				Trace.WriteLine("EndSyncData","what?");
			}		
			if(!aresult.IsCompleted)
			{
				Exception e = new Exception("SyncData not completed!");
				ChatSystem.Instance.LogException(e);
				throw e;
			}				
			if(aresult.Error!=null)
			{
				ChatSystem.Instance.LogException(aresult.Error);
				throw new Exception("Error at PostSyncData",aresult.Error);
			}
			return aresult.Response;
		}

		/// <summary>
		/// Member and connection checks both must leave READY before anything runs. Activity is
		/// marked, with a true flag only when at least one message arrived, and each message is
		/// handled on its own. ctsmessages must be non-null.
		/// </summary>
		protected internal virtual void PreSyncData(ChatConnection conn,ChatResponse res,string[] ctsmessages)
		{
			CheckMemberIdentity(conn.Identity,res);
			if(res.ReturnCode!="READY")
			{
				return;
			}
			
			CheckConnection(conn,res);

			if(res.ReturnCode!="READY")
			{
				return;
			}

			conn.SetActivate(ctsmessages.Length!=0);
			Place.SetActivate();

			conn.CheckCount++;				
			foreach(string msg in ctsmessages)
			{
				SafeHandleCTSMessage(conn,msg);
			}
		}

		/// <summary>
		/// A client ResponseId lower than SyncResID means the last reply was lost, so the previous
		/// batch is resent with new messages added. Example: SyncResID 5 and ResponseId 4 resend
		/// the old list plus new messages and SyncResID becomes 6; ResponseId 5 starts a fresh
		/// list.
		/// </summary>
		protected internal virtual void PostSyncData(ChatConnection conn,ChatResponse res)
		{
			if(conn.Place==null || conn.PlaceUser==null)
			{
				res.ReturnCode="NOCONNECTION";
				res.ServerMessage=conn.Place==null?"place":"user";
				return;
			}
			
			ArrayList reslist=null;
			if(res.Cookie.ResponseId < conn.PlaceUser.SyncResID)
			{
				reslist = conn.PlaceUser.SyncOldMsgs;
			}
			if(reslist==null)
			{
				reslist = new ArrayList();
			}
			reslist.AddRange(conn.PopSTCMessages());
			conn.PlaceUser.SyncResID ++;
			
			res.ReturnCode="READY";
			res.Cookie.ResponseId=conn.PlaceUser.SyncResID;
			res.Messages = reslist;
			conn.PlaceUser.SyncOldMsgs = reslist;

			res.ReturnCode="READY";
		}

		/// <summary>
		/// Checks run in order and the first failure wins. Moderators are exempt from the place's
		/// user and IP kick lists and from the password, but not from the portal IP check or the
		/// anonymous rule.
		/// </summary>
		void CheckMemberIdentity(ChatIdentity identity,ChatResponse res)
		{
			if(Place.IsKicked(identity) && !Place.IsModerator(identity))
			{
				res.ReturnCode="KICK";				
				return;
			}
			
			if(Place.IsKickedIP(identity.IPAddress) && !Place.IsModerator(identity))
			{
				res.ReturnCode="KICK";
				return;
			}

			if(!Portal.DataManager.CheckIP(identity.IPAddress))
			{
				res.ReturnCode="KICK";
				return;
			}
			
			if(identity.IsAnonymous && !Place.AllowAnonymous)
			{
				res.ReturnCode="NEEDLOGIN";
				return;
			}

			// A password applies only when the place has a non-empty one, and it is compared with
			// the cookie's Password.
			string pass = Place.Password;
			if(pass!=null && pass!="" && pass!=res.Cookie.Password && !Place.IsModerator(identity))
			{
				res.ReturnCode="NEEDPASSWORD";
				return;
			}

			try
			{
				ValidateIdentity(identity);
			}
			catch(Exception ex)
			{
				res.ReturnCode="ERROR";
				res.ServerMessage=ex.Message;
			}
		}

		protected virtual void ValidateIdentity(ChatIdentity identity)
		{
			Place.ValidateIdentity(identity);
		}

		/// <summary>
		/// A connection with no place has been detached, and its CloseReason maps IDLE to REMOVED,
		/// KICK to KICK, and any other reason to REJECTED. An attached connection must present the
		/// matching key.
		/// </summary>
		protected virtual void CheckConnection(ChatConnection conn,ChatResponse res)
		{
			if(conn.Place==null)
			{
				if(conn.CloseReason=="IDLE")
				{
					res.ReturnCode="REMOVED";
					return;
				}
				else if(conn.CloseReason=="KICK")
				{
					res.ReturnCode="KICK";
					return;
				}
				else
				{
					res.ReturnCode="REJECTED";
					return;
				}
			}
			else
			{
				if(conn.ConnectionKey!=res.Cookie.ConnectionKey)
				{
					res.ReturnCode="NOCONNECTION";
					res.ServerMessage="key";
					return;
				}
			}
		}


		/// <summary>
		/// Connections waiting for capacity, in arrival order. The list is created on first use and
		/// reset to null by Maintain when it empties.
		/// </summary>
		ArrayList queue;
		/// <summary>
		/// Returns a copy, so callers can't change the queue through it.
		/// </summary>
		public ChatConnection[] GetQueueConnections()
		{
			if(queue==null)
			{
				return new ChatConnection[0];
			}
			else
			{
				return (ChatConnection[])queue.ToArray(typeof(ChatConnection));
			}
		}

		protected virtual bool IgnorePlaceQueue(ChatIdentity identity)
		{
			return false;
		}

		/// <summary>
		/// A linear scan that matches the identity with ==.
		/// </summary>
		protected virtual ChatConnection FindQueueConnection(ChatIdentity identity)
		{
			if(queue==null)
			{
				return null;
			}
			if(queue.Count==0)
			{
				return null;
			}
			foreach(ChatConnection conn in queue)
			{
				if(conn.Identity==identity)
				{
					return conn;
				}
			}
			return null;
		}

		protected virtual void RemoveQueueConnection(ChatConnection conn)
		{
			if(queue!=null)
			{
				queue.Remove(conn);
			}
		}

		/// <summary>
		/// Returns the queue index minus the spare capacity, and any negative value means admit.
		/// Example: max 50, 49 connected and only this connection queued at index 0: 49+1 is not
		/// below 50, yet 0+49-50 = -1 admits it. With 50 connected, a third newcomer gets 2+50-50 =
		/// 2.
		/// </summary>
		protected virtual int QueueConnection(ChatConnection conn)
		{
			int ccount = Place.GetConnectionCount();
			int max = Place.MaxOnlineCount;
			int qcount = 0;
			if(queue!=null)
			{
				qcount = queue.Count;
			}
			if(ccount+qcount < max)
			{
				return -1;
			}
			if(queue==null)
			{
				queue = new ArrayList();
			}
			int pos = queue.IndexOf(conn);
			if(pos==-1)
			{
				pos = qcount;
				queue.Add(conn);
			}
			return pos + ccount - max;			
		}

		/// <summary>
		/// The result is passed to InitConnect, so non-moderators joining a locked place start
		/// unmoderated.
		/// </summary>
		protected virtual bool ConnectRequireModerate(ChatConnection conn)
		{
			if(Place.Locked&&!Place.IsModerator(conn.Identity))
			{
				return true;
			}
			return false;
		}

		#region channel operation
		/// <summary>
		/// The connection is attached and the user told of itself before items are notified, oldest
		/// first. Initialization messages go only to moderated users; ModerateUser sends them on
		/// acceptance.
		/// </summary>
		public virtual void AddPlaceConnection(ChatConnection conn)
		{
			conn.OnAttachPlace(Place);
			Place.AcceptConnection(conn);
			Place.SendUpdatedMessage(conn);
			conn.PlaceUser.OnSelfAdded();
			
			ChatPlaceItem[] items = Place.GetAllItems();
			Array.Sort(items,PlaceItemComparer.SortByTimeAsc);
			foreach(ChatPlaceItem item in items)
			{				
				item.OnConnectionAdded(conn);				
			}
			if(conn.PlaceUser.Moderated)
			{
				SendInitializeMessages(conn);
			}
			Portal.DataManager.AsyncLogEvent(Place,conn.Identity,"CONNECTION","READY");
		}

		/// <summary>
		/// CloseReason is set first because CheckConnection reads it on the client's next sync.
		/// OVERRIDE keeps the user item for the replacing connection, and items are notified newest
		/// first, the reverse of AddPlaceConnection.
		/// </summary>
		public virtual void ClosePlaceConnection(ChatConnection conn,string reason)
		{
			conn.CloseReason = reason;
			if(reason!="OVERRIDE")
			{
				RemovePlaceItem(conn.PlaceUser,reason);
			}
			ChatPlaceItem[] items = Place.GetAllItems();
			Array.Sort(items,PlaceItemComparer.SortByTimeDesc);
			foreach(ChatPlaceItem item in items)
			{
				item.OnConnectionRemoved(conn);
			}
			Place.RemoveConnection(conn,reason);
			conn.OnDetachPlace(reason);
			Portal.DataManager.AsyncLogEvent(Place,conn.Identity,"CONNECTION",reason);
		}

		/// <summary>
		/// Unlike add and close, items are notified in the place's own order with no sort.
		/// </summary>
		public virtual void UpdatePlaceConnection(ChatConnection conn)
		{
			ChatPlaceItem[] items = Place.GetAllItems();
			foreach(ChatPlaceItem item in items)
			{
				item.OnConnectionUpdated(conn);
			}
		}

		/// <summary>
		/// The item is logged with a null identity, under its ToString text.
		/// </summary>
		public virtual void AddPlaceItem(ChatPlaceItem item)
		{
			Place.AddItem(item);
			item.OnAdded();
			Portal.DataManager.AsyncLogEvent(Place,null
				,"PLACEITEMADDED",item.ToString());					
		}

		public virtual void UpdatePlaceItem(ChatPlaceItem item)
		{
			item.OnUpdated();
		}

		public virtual void RemovePlaceItem(ChatPlaceItem item,string reason)
		{
			Place.RemoveItem(item);
			item.OnRemoved(reason);
			Portal.DataManager.AsyncLogEvent(Place,null
				,"PLACEITEMREMOVED",item.ToString());					
		}
		#endregion

		#region message
		public void PushSTCMessage(ChatConnection conn,string msgid,NameValueCollection nvc,params string[] args)
		{
			conn.PushSTCMessage(msgid,nvc,args);
		}

		public virtual void PushSTCMessage(ChatConnection conn,string message)
		{
			conn.PushSTCMessage(message);
		}

		/// <summary>
		/// The message is split and logged, then offered to the place and then to HandleCTSMessage.
		/// Unclaimed messages are answered INVALIDCOMMAND. Exceptions go back to the sender as
		/// SYS_DEBUG_MESSAGE and skip the INVALIDCOMMAND reply.
		/// </summary>
		public void SafeHandleCTSMessage(ChatConnection conn,string message)
		{
			try
			{
				string msgid;
				NameValueCollection nvc;
				string[] pms;
				ChatUtility.SplitMsg(message,out msgid,out nvc,out pms);
				Portal.DataManager.AsyncLogEvent(Place,conn.Identity,"CTSMESSAGE",message);

				if(Place.PreProcessCTSMessage(conn,msgid,pms,nvc)) return;
				if(HandleCTSMessage(conn,msgid,nvc,pms)) return;
			}
			catch(Exception ex)
			{
				PushSTCMessage(conn,"SYS_DEBUG_MESSAGE",null,"CTSMessageError",message,ex.Message);
				ChatSystem.Instance.LogException(ex);
				return;
			}

			PushSTCMessage(conn,"SYS_ERROR_MESSAGE",null,"INVALIDCOMMAND",message);				
		}

		/// <summary>
		/// Returns true when the message was handled. Null args become an empty array, and a
		/// moderator command from a non-moderator is answered INVALIDIDENTITY yet counts as
		/// handled.
		/// </summary>
		public virtual bool HandleCTSMessage(ChatConnection conn,string msgid,NameValueCollection nvc,string[] args)
		{
			if(args==null)
			{
				args = new string[0];
			}

			if(msgid=="CUSTOM")
			{
				return HandleCTSCustom(conn,nvc,args);
			}
			else if(msgid=="ADDON")
			{
				return HandleCTSAddon(conn,nvc,args);
			}
			else if(msgid=="USER_TYPING")
			{
				return HandleCTSUserTyping(conn,nvc,args);
			}
			else if(msgid=="USER_MESSAGE")
			{
				return HandleCTSUserMessage(conn,nvc,args);
			}
			else if(msgid=="USER_COMMAND")
			{
				return HandleCTSUserCommand(conn,nvc,args);
			}	
			else if(msgid=="USER_BROADCAST")
			{
				return HandleCTSUserBroadCast(conn,nvc,args);
			}	
			else if(msgid=="MODERATOR_COMMAND")
			{
				if(!conn.PlaceUser.IsModerator)
				{
					PushSTCMessage(conn,"SYS_ERROR_MESSAGE",null,"INVALIDIDENTITY");					
					return true;
				}
				return HandleCTSModeratorCommand(conn,nvc,args);
			}	
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Returning false makes CUSTOM messages INVALIDCOMMAND unless a subclass handles them.
		/// </summary>
		public virtual bool HandleCTSCustom(ChatConnection conn,NameValueCollection nvc,params string[] args)
		{
			return false;
		}

		/// <summary>
		/// Each argument has script stripped in place before the whole message is relayed to the
		/// related connections.
		/// </summary>
		public virtual bool HandleCTSAddon(ChatConnection conn,NameValueCollection nvc,params string[] args)
		{
			if(args!=null)
			{
				for(int i=0;i<args.Length;i++)
				{
					args[i]=StripScriptText(args[i]);
				}
			}
			conn.PlaceUser.PushSTCMessageToRelativeConnections(ChatUtility.JoinToMsg("ADDON",nvc,args));
			return true;
		}

		/// <summary>
		/// With a non-empty target id only that user is notified, and an unknown target is still
		/// treated as handled. Without a target, a false result from SetTyping suppresses the
		/// broadcast.
		/// </summary>
		public virtual bool HandleCTSUserTyping(ChatConnection conn,NameValueCollection nvc,params string[] args)
		{
			if(args!=null && args.Length>0)
			{
				string targetid = args[0];
				if(targetid!=null && targetid!="")
				{
					ChatPlaceUser target = Place.FindItem(new ChatGuid(targetid)) as ChatPlaceUser;
					if(target!=null)
					{
						conn.PlaceUser.SetTyping();
						PushSTCMessage(target.Connection,"USER_TYPING",null,(string)conn.PlaceUser.ObjectGuid);
					}
					return true;
				}
			}
			if(!conn.PlaceUser.SetTyping())
			{
				return true;
			}
			conn.PlaceUser.PushSTCMessageToRelativeConnections("USER_TYPING",null,(string)conn.PlaceUser.ObjectGuid);
			return true;
		}

		/// <summary>
		/// Users at level Silence are refused. args[0] is the text and args[1] the html, and both
		/// are stripped before dispatch.
		/// </summary>
		public virtual bool HandleCTSUserMessage(ChatConnection conn,NameValueCollection nvc,params string[] args)
		{
			if(conn.PlaceUser.Level=="Silence")
			{
				PushSTCMessage(conn,"SYS_INFO_MESSAGE",null, "INVATESTATUS" );
				return true;
			}
			string text=args[0];
			string html = args[1];
			text=ChatUtility.StripScript(text);
			html = ChatUtility.StripScript(html);
			args[0]=text;
			args[1]=html;
			Place.DispatchMessage(conn,nvc,args);
			conn.PlaceUser.OnSendMessage();
			return true;
		}

		/// <summary>
		/// args[0] arrives as the target id and is replaced with the sender's UniqueId so
		/// recipients see who sent it. An empty target goes to the related connections; an unknown
		/// target is dropped silently.
		/// </summary>
		public virtual bool HandleCTSUserBroadCast(ChatConnection conn,NameValueCollection nvc,params string[] args)
		{
			string targetid = args[0];
			args[0]=conn.PlaceUser.Identity.UniqueId;
			for(int i=1;i<args.Length;i++)
			{
				args[i]=StripScriptText(args[i]);
			}
			if(targetid==null || targetid=="")
			{
				conn.PlaceUser.PushSTCMessageToRelativeConnections("USER_BROADCAST",null,args);					
			}
			else
			{
				ChatPlaceUser target = Place.FindUser(targetid);
				if(target!=null)
				{
					PushSTCMessage(target.Connection,"USER_BROADCAST",null,args);
				}
			}

			return true;
		}


		/// <summary>
		/// args[0] is the command name and the following args are its parameters. An unknown
		/// command returns false, so the sender gets INVALIDCOMMAND.
		/// </summary>
		public virtual bool HandleCTSUserCommand(ChatConnection conn,NameValueCollection nvc,params string[] args)
		{
			string command = args[0];
			if(command=="LOADHISTORY")
			{
				// History is sent only to users already accepted by moderation.
				if(conn.PlaceUser.Moderated)
				{
					Place.LoadHistoryMessages(conn);
				}
				return true;
			}
			else if(command=="ADDCONTACT")
			{
				Portal.DataManager.AddContact(conn.Identity,args[1]);
				return true;
			}
			else if(command=="REMOVECONTACT")
			{
				Portal.DataManager.RemoveContact(conn.Identity,args[1]);
				return true;
			}
			else if(command=="ADDIGNORE")
			{
				Portal.DataManager.AddIgnore(conn.Identity,args[1]);
				return true;
			}
			else if(command=="REMOVEIGNORE")
			{
				Portal.DataManager.RemoveIgnore(conn.Identity,args[1]);
				return true;
			}
			else if(command=="INVITEINTOPRIVATE")
			{				
				// Valid only inside a private channel. A target already a member (case-insensitive
				// name) is a silent no-op. Otherwise the messenger is searched before started
				// channels, and the first name match gets an invite item added through that
				// place's own manager.
				ChatPrivateChannel prichannel = Place as ChatPrivateChannel;
				if(prichannel==null)
				{
					PushSTCMessage(conn,"SYS_ERROR_MESSAGE",null,"INVALIDCOMMAND");					
					return true;
				}
				string targetname = args[1];
				foreach(ChatPlaceUser member in prichannel.GetAllUsers())
				{
					if(string.Compare(member.DisplayName,targetname,true)==0)
					{
						return true;
					}
				}

				ArrayList places=new ArrayList();
				if(Portal.IsMessengerStarted)
				{
					places.Add(Portal.Messenger);
				}				
				places.AddRange(Portal.GetStartedChannels());

				foreach(ChatPlace place in places)
				{
					foreach(ChatPlaceUser user in place.GetAllUsers())
					{
						if(string.Compare(user.DisplayName,targetname,true)==0)
						{
							ChatPrivateInvite inv = new ChatPrivateInvite(place,conn.Identity);							
							inv.SetPrivateChannel(prichannel);
							inv.AddInvite(user.Identity);
							place.Manager.AddPlaceItem(inv);
							return true;
						}
					}
				}
				PushSTCMessage(conn,"SYS_ERROR_MESSAGE",null,"INVALIDTARGET");					
				return true;
			}
			else if(command=="PRIVATEINVITE")
			{
				// args[1..] are user ids in this place and unknown ids are skipped. The sender
				// joins the invite only when at least one invitee was found.
				ChatPrivateInvite inv=new ChatPrivateInvite(Place,conn.Identity);
				for(int i=1;i<args.Length;i++)
				{
					ChatPlaceUser user = Place.FindUser(args[i]);
					if(user!=null)
					{
						inv.AddInvite(user.Identity);						
					}
				}
				if(inv.InviteCount>0)
				{
					inv.AddInvite(conn.Identity);
					AddPlaceItem(inv);
				}
				else
				{
					PushSTCMessage(conn,"SYS_ERROR_MESSAGE",null,"INVALIDTARGET");					
				}
				return true;
			}
			else if(command=="ACCEPTPRIVATE" || command=="REJECTPRIVATE")
			{
				// args[1] is the invite's guid. On reject the sender is alerted only if still in
				// this place and not the rejecting user.
				ChatPrivateInvite inv = Place.FindItem(new ChatGuid(args[1])) as ChatPrivateInvite;
				if(inv==null)
				{
					PushSTCMessage(conn,"SYS_ERROR_MESSAGE",null,"INVATEOBJECT");					
					return true;
				}
				if(command=="ACCEPTPRIVATE")
				{
					inv.OnAccept(conn.Identity);
				}
				else if(command=="REJECTPRIVATE")
				{
					inv.OnReject(conn.Identity);

					ChatPlaceUser sender =  Place.FindUser(inv.Sender.UniqueId);
					if(sender!=null && sender.Identity!=conn.Identity)
					{
						PushSTCMessage(sender.Connection,"SYS_ALERT_MESSAGE",null,conn.Identity.DisplayName+" has rejected your invitation");					
					}
				}
				return true;
			}
			else if(command=="DISPLAYNAME")
			{				
				// Renaming is refused only when AllowChangeName is exactly "False". An empty name
				// falls back to the identity's name, and a case-insensitive clash with any
				// connection here, the sender's own included, gives INVALIDARGUMENT.
				if(Portal.GetProperty("AllowChangeName")=="False")
				{
					PushSTCMessage(conn,"SYS_ERROR_MESSAGE",null,"INVALIDCOMMAND");					
					return true;
				}
				string name = ChatUtility.StripScript(args[1]).Trim();
				if(name.Length==0)
				{
					name = conn.Identity.DisplayName;
				}
				foreach(ChatConnection tconn in Place.GetAllConnections())
				{
					if(string.Compare(name,tconn.PlaceUser.DisplayName,true)==0)
					{
						PushSTCMessage(conn,"SYS_ERROR_MESSAGE",null,"INVALIDARGUMENT","name");
						return true;
					}
				}
				// The notice carries the new name then the old one, so it must go out before
				// DisplayName is overwritten.
				conn.PlaceUser.PushSTCMessageToRelativeConnections("USER_RENAME",null,(string)conn.PlaceUser.ObjectGuid,name,conn.PlaceUser.DisplayName);
				conn.PlaceUser.DisplayName = name;
				UpdatePlaceItem(conn.PlaceUser);
				return true;
			}
			else if(command=="ONLINESTATUS")
			{
				// APPEAROFFLINE is matched case-insensitively. Any other value clears
				// AppearOffline and becomes the status text.
				if(string.Compare("APPEAROFFLINE",args[1],true)==0)
				{
					conn.PlaceUser.AppearOffline = true;
					conn.PlaceUser.OnlineStatus = "APPEAROFFLINE";
				}
				else
				{
					conn.PlaceUser.AppearOffline = false;
					conn.PlaceUser.OnlineStatus = StripScriptText(args[1]);
				}
				UpdatePlaceItem(conn.PlaceUser);
				return true;
			}
			else if(command=="DESCRIPTION")
			{
				// The description is saved to the stored user info, and then the user item of
				// every connection this identity holds across the portal is refreshed.
				IChatUserInfo info= Portal.DataManager.GetUserInfo(conn.Identity.UniqueId);
				info.Description=StripScriptText(args[1]);
				Portal.DataManager.UpdateUserInfo(info);
				foreach(ChatConnection xconn in Portal.FindConnection(conn.Identity))
				{
					if(xconn.PlaceUser!=null)
					{
						UpdatePlaceItem(xconn.PlaceUser);
					}
				}
				return true;
			}
			else if(command=="PRIVATEPROPERTY")
			{
				IChatUserInfo info= Portal.DataManager.GetUserInfo(conn.Identity.UniqueId);
				info.SetPrivateProperty(args[1],args[2]);
				Portal.DataManager.UpdateUserInfo(info);
				foreach(ChatConnection xconn in Portal.FindConnection(conn.Identity))
				{
					if(xconn.PlaceUser!=null)
					{
						UpdatePlaceItem(xconn.PlaceUser);
					}
				}
				return true;
			}
			else if(command=="PUBLICPROPERTY")
			{
				// Only the public property's value is stripped of script before saving; the same
				// portal-wide refresh follows.
				IChatUserInfo info= Portal.DataManager.GetUserInfo(conn.Identity.UniqueId);
				info.SetPublicProperty(args[1],StripScriptText(args[2]));
				Portal.DataManager.UpdateUserInfo(info);
				foreach(ChatConnection xconn in Portal.FindConnection(conn.Identity))
				{					
					if(xconn.PlaceUser!=null)
					{
						UpdatePlaceItem(xconn.PlaceUser);
					}
				}
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Boolean arguments are true only for "1". int.Parse throws on non-numeric input, which
		/// SafeHandleCTSMessage turns into a debug message.
		/// </summary>
		public virtual bool HandleCTSModeratorCommand(ChatConnection conn,NameValueCollection nvc,params string[] args)
		{
			string command = args[0];
			if(command=="SETALLOWANONYMOUS")
			{
				Place.AllowAnonymous=(args[1]=="1")?true:false;
				Place.SendUpdatedMessage();
				return true;
			}
			else if(command=="SETPASSWORD")
			{			
				Place.Password=args[1];
				return true;
			}
			else if(command=="SETMAXONLINECOUNT")
			{			
				Place.MaxOnlineCount = int.Parse(args[1]);
				return true;
			}
			else if(command=="SETLOCKCHANNEL")
			{
				Place.Locked = (args[1]=="1")?true:false;
				Place.SendUpdatedMessage();
				return true;
			}
			else if(command=="ACCEPTUSER" || command=="REJECTUSER")
			{			
				ChatPlaceUser user=Place.FindUser(args[1]);
				if(user==null)
				{
					PushSTCMessage(conn,"SYS_ERROR_MESSAGE",null,"INVALIDTARGET");					
					return true;
				}
				// Acceptance and rejection both go through ModerateUser, keyed by the target's
				// identity.
				ModerateUser(user.Identity,command=="ACCEPTUSER");
				return true;
			}
			else if(command=="KICKUSER")
			{				
				ChatPlaceUser user=Place.FindUser(args[1]);
				if(user==null)
				{
					PushSTCMessage(conn,"SYS_ERROR_MESSAGE",null,"INVALIDTARGET");					
					return true;
				}
				// Moderators can't be kicked.
				if(Place.IsModerator(user.Identity))
				{
					PushSTCMessage(conn,"SYS_ERROR_MESSAGE",null,"INVALIDTARGET");					
					return true;
				}
				KickUser(user.Connection);
				return true;
			}
			else if(command=="UNKICKUSERS")
			{
				Place.ClearKickedUsers();
				PushSTCMessage(conn,"SYS_INFO_MESSAGE",null,"UI_MSG_UnKickUsers");				
				return true;
			}
			else if(command=="KICKIP")
			{				
				ChatPlaceUser user=Place.FindUser(args[1]);
				if(user==null)
				{
					PushSTCMessage(conn,"SYS_ERROR_MESSAGE",null,"INVALIDTARGET");					
					return true;
				}
				// Kicks by the target's IP, which closes every non-moderator connection from that
				// address, not just the target's.
				KickIP(user.Identity.IPAddress);				
				return true;
			}
			else if(command=="UNKICKIPS")
			{
				Place.ClearKickedIPs();
				PushSTCMessage(conn,"SYS_INFO_MESSAGE",null,"UI_MSG_UnBanIPs");				
				return true;
			}
			else if(command=="SETUSERLEVEL")
			{				
				ChatPlaceUser user=Place.FindUser(args[1]);
				if(user==null)
				{
					PushSTCMessage(conn,"SYS_ERROR_MESSAGE",null,"INVALIDTARGET");					
					return true;
				}
				user.Level = args[2];
				UpdatePlaceItem(user);
				return true;
			}
			else if(command=="ADDMODERATOR")
			{							
				// IsMemberDisplayName yields the member's id, or null when no member has that
				// name.
				string userid = Portal.DataManager.IsMemberDisplayName(args[1]);
				if(userid==null)
				{
					PushSTCMessage(conn,"SYS_ERROR_MESSAGE",null,"INVALIDTARGET");					
					return true;
				}
				Place.AddModerator(userid);
				return true;
			}
			else if(command=="REMOVEMODERATOR")
			{				
				string userid = Portal.DataManager.IsMemberDisplayName(args[1]);
				if(userid==null)
				{
					PushSTCMessage(conn,"SYS_ERROR_MESSAGE",null,"INVALIDTARGET");					
					return true;
				}
				Place.RemoveModerator(userid);
				return true;
			}
			else
			{
				return false;
			}
		}

		#endregion

		#region maintenance
		/// <summary>
		/// MaxIdleMinute is clamped to 1..20000, so 0 becomes 20000 while 30 closes connections
		/// idle over 30 minutes. A connection that had queued messages this round skips the idle
		/// check, and support agents in support sessions are never closed as idle.
		/// </summary>
		public virtual void Maintain()
		{
			int max_idle = Place.MaxIdleMinute;
			if(max_idle<=0 || max_idle>20000)
			{
				max_idle=20000;
			}
			DateTime idlebound = DateTime.Now-TimeSpan.FromMinutes(max_idle);
			
			int onlinecount = 0;
			foreach(ChatConnection conn in Place.GetAllConnections())
			{
				if(conn.IsExpired)
				{
					ClosePlaceConnection(conn,"EXPIRED");
					continue;
				}

				// Connections closed as IDLE further down are still counted, so only EXPIRED
				// closures can leave the place empty.
				onlinecount ++;

				string[] ctsmessages =  conn.PopCTSMessages();
				foreach(string msg in ctsmessages)
				{
					if(msg==null || msg.Length==0)
					{
						continue;
					}
					SafeHandleCTSMessage(conn,msg);					
				}
				if(ctsmessages.Length!=0)
				{
					continue;
				}
								
				if(conn.ActionTime < idlebound)
				{
					bool remove = true;
					if(Place is SupportSessionChannel && Portal.DataManager.IsAgent(conn.Identity.UniqueId))
					{//don't remove support agent
						remove = false;
					}
					if(remove)
					{
						ClosePlaceConnection(conn,"IDLE");
					}
				}
			}

			foreach(ChatPlaceItem item in Place.GetAllItems())
			{
				item.Maintain();
			}			
			Place.Maintain();

			//check queue connection expiration
			if(queue!=null)
			{
				// A copy is iterated because removing from an ArrayList while enumerating it
				// throws.
				foreach(ChatConnection conn in queue.ToArray())
				{
					if(conn.IsExpired)
					{
						queue.Remove(conn);
					}
				}
				if(queue.Count==0)
				{
					queue = null;
				}
			}

			//remove the empty place once it has expired
			if(onlinecount==0)
			{
				if(Place.IsExpired)
				{
					Portal.RemovePlace(Place);
				}
			}
		}
		#endregion

		#region method
		/// <summary>
		/// An unknown identity is ignored. Rejection closes the user with REJECTED whether or not
		/// already accepted, and acceptance of an unmoderated user sends the initialization
		/// messages AddPlaceConnection withheld.
		/// </summary>
		public virtual void ModerateUser(ChatIdentity identity,bool allow)
		{
			ChatPlaceUser user = Place.FindUser(identity.UniqueId);
			if(user == null)
			{
				return;
			}
			if(user.Moderated)
			{
				if(!allow)
				{
					ClosePlaceConnection(user.Connection,"REJECTED");
				}				
			}
			else
			{
				if(allow)
				{
					user.Moderated = true;
					SendInitializeMessages(user.Connection);
					UpdatePlaceItem(user);
				}
				else
				{
					ClosePlaceConnection(user.Connection,"REJECTED");
				}
			}
		}

		/// <summary>
		/// The identity is recorded before closing so a reconnect hits KICK in CheckMemberIdentity,
		/// and the KICK reason makes the next sync return KICK.
		/// </summary>
		public virtual void KickUser(ChatConnection conn)
		{
			Place.AddKickedUser(conn.Identity);
			ClosePlaceConnection(conn,"KICK");
		}

		/// <summary>
		/// The IP is recorded for future connects, and current connections from it are closed
		/// except those of moderators.
		/// </summary>
		public virtual void KickIP(string ipaddr)
		{
			Place.AddKickedIP(ipaddr);
			foreach(ChatConnection conn in Place.GetAllConnections())
			{
				if(conn.Identity.IPAddress==ipaddr && !Place.IsModerator(conn.Identity))
				{
					ClosePlaceConnection(conn,"KICK");
				}
			}
		}


		/// <summary>
		/// Null passes through unchanged so optional fields stay null.
		/// </summary>
		private static string StripScriptText(string text)
		{
			if(text==null)
			{
				return null;
			}
			return ChatUtility.StripScript(text);
		}

		/// <summary>
		/// True if any user now in the place is a moderator; this lets non-moderators into a locked
		/// place.
		/// </summary>
		private bool CheckHasModerator()
		{
			foreach(ChatPlaceUser user in Place.GetAllUsers())
			{
				if(Place.IsModerator(user.Identity))
				{
					return true;
				}
			}
			return false;
		}
		#endregion		
	}		
}
