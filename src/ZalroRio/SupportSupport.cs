/*
 * These classes run the support chat between customers and agents. SupportCustomerItem tracks a
 * visitor's details, status and activity times, and Maintain expires it or files a
 * missed-conversation feedback to the "SupportAgent" place. SupportGoSessionItem is shown only to
 * the agent who sends a customer and the agent who receives one. SupportSessionChannel is a
 * per-customer channel: it lazily creates a persisted SupportSession through EnsureSession, logs
 * messages against it, and handles file, email, rating and cobrowse commands. Its
 * SupportChannelManager lets agents skip the place queue and re-syncs, marks agent users, and
 * activates the customer item on the agent place once the customer's sync returns READY.
 */
using System;
using System.IO;
using System.Web;
using System.Text;
using System.Collections.Specialized;
using System.Configuration;
using System.Xml;

namespace ZalroRio
{
	public class SupportChannelManager : ChatManager
	{
		public SupportChannelManager( ChatPlace place ) : base( place )
		{
		}

		protected override bool IgnorePlaceQueue(ChatIdentity identity)
		{
			if( Portal.DataManager.IsAgent(identity.UniqueId) )
			{
				return true;
			}
			return base.IgnorePlaceQueue (identity);
		}

		/// <summary>
		/// The agent check is cached on the user as "1" or "0" in a runtime property, so
		/// DataManager is asked only once per user. Agents are never re-synced, and every other
		/// user falls through to the base rule.
		/// </summary>
		protected override bool ShouldQueueSync(ChatPlaceUser user)
		{
			string agentval = user.GetRuntimeProperty("IsAgent");

			if( agentval == null )
			{
				agentval = Portal.DataManager.IsAgent(user.Identity.UniqueId ) ? "1" : "0";
				user.SetRuntimeProperty("IsAgent", agentval );
			}


			// don't need re-sync if is agent user.
			if( agentval == "1" )
			{
				return false;
			}
			return base.ShouldQueueSync (user);
		}

        public override void AddPlaceConnection(ChatConnection conn)
        {
            if( Portal.DataManager.IsAgent( conn.Identity.UniqueId ) )
            {
                // Info properties are sent with the user's item messages, so clients can mark
                // agents. Setting the flag before the base call means it is already set when that
                // call runs.
                conn.PlaceUser.SetInfoProperty("IsAgent", "1");
            }
            base.AddPlaceConnection(conn);
        }

		protected internal override void PostSyncData(ChatConnection conn, ChatResponse res)
		{
			base.PostSyncData (conn, res);
			// Activation happens only for a READY sync on a SupportSessionChannel whose customer
			// identity is this connection's identity. Agents joining the same channel do not
			// trigger it.
			if( res.ReturnCode == "READY" )
			{
				// when customer ready.
				SupportSessionChannel channel = Place as SupportSessionChannel;
				if( channel != null && channel.CustomerIdentity == conn.Identity )
				{
					SupportAgentChannel agentchannel = (SupportAgentChannel)Portal.GetPlace("SupportAgent");
					agentchannel.ActivateCustomerItem(conn.Identity);
				}
			}
		}
	}

	public class SupportCustomerItem : ChatPlaceItem
	{
		private ChatIdentity _identity;

		/// <summary>
		/// If the customer's last session names an agent who is currently a user of this place,
		/// that agent is preassigned. Otherwise Agent stays null.
		/// </summary>
		public SupportCustomerItem(ChatPlace place, ChatIdentity customerid) : base (place)
		{
			_identity = customerid;

			SupportSession session =  place.Portal.DataManager.GetLastSession(customerid.UniqueId);
			if( session != null )
			{
				ChatPlaceUser agent = place.FindUser( session.AgentUserId );
				if( agent != null )
				{
					this.Agent = agent.Identity;
				}
			}
		}

		public ChatIdentity Identity
		{
			get
			{
				return _identity;
			}
		}

		/// <summary>
		/// This is read once when the type is initialised, and only the exact string "True" enables
		/// it. When enabled, customers still in VISIT status are hidden from every connection that
		/// is not an administrator.
		/// </summary>
		private static bool hideVisitCustomer = "True".Equals( ConfigurationSettings.AppSettings [ "ZalroRio.HideVisitCustomer" ] );
		public override bool IsVisibleConnection(ChatConnection conn)
		{
			if( hideVisitCustomer && Status == "VISIT" && !Portal.DataManager.IsAdministratorId(conn.Identity.UniqueId))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Maintain's expiry checks measure from this time, which SetActive resets to now.
		/// </summary>
		private DateTime activeTime = DateTime.Now;
		public DateTime ActiveTime
		{
			get{ return activeTime; }
		}

		public void SetActive()
		{
			activeTime = DateTime.Now;
		}

		public ChatIdentity Agent = null;
		public string DisplayName;
		public string Email;
		public string Department;
		public string Question;
		public string CustomData;
		public string Culture;
		public string Browser;
		public string Platform;
		public string IPAddress;
		public string Url;
		/// <summary>
		/// Maintain gives items in "WAIT" special handling. Items in any other status only expire
		/// after 30 idle seconds.
		/// </summary>
		public string Status = "VISIT";
		public DateTime BeginTime = DateTime.Now;
		private string _referrer;

		public string Referrer
		{
			get
			{
				return _referrer;
			}
			set
			{
				if( value == null || value == "" )
				{
					return;
				}

				if( this.Url == null )
				{
					_referrer = value;
					return;
				}

				if( _referrer==null )
				{
					_referrer = value;
					return;
				}
				else
				{
					if( !SameDomain( this.Url, value ) )
					{
						_referrer = value;
						return;
					}
				}
			}
		}

		private bool SameDomain( string url1, string url2 )
		{
			int pos;
			pos = url1.IndexOf("://");
			if( pos == -1 ) return false;
			int pos1 = url1.IndexOf("/", pos + 3 );

			string host1;
			if( pos1 == -1 ) host1 = url1;
			else host1 = url1.Substring(0, pos1 );


			pos = url2.IndexOf("://");
			if( pos == -1 ) return false;
			int pos2 = url2.IndexOf("/", pos + 3 );
			string host2;
			if( pos2 == -1 ) host2 = url2;
			else host2 = url2.Substring(0, pos2 );

			return String.Compare(host1,host2,true)==0;

		}

		/// <summary>
		/// -1 means not yet loaded. The count is fetched once and then cached for the item's
		/// lifetime.
		/// </summary>
		private int _sessioncount = -1;
		public int GetSessionCount()
		{
			if( this._sessioncount == -1 )
			{
				this._sessioncount = Portal.DataManager.GetCustomerSessionCount( this.Identity.UniqueId );
			}
			return this._sessioncount;
		}

		/// <summary>
		/// Clients read these 20 fields by position, so the order must stay fixed. The agent id and
		/// name are null when no agent is assigned, and the two times are sent in UTC.
		/// </summary>
		protected override bool GetItemInfo ( ChatConnection conn, string formsg, out string type, out string[] args)
		{
			string agentid = null;
			string agentname = null;

			if( Agent != null )
			{
				agentid = Agent.UniqueId;
				agentname = Agent.DisplayName;
			}

			args = new string[]{ 
                                    this.Identity.UniqueId, 
                                    this.Identity.DisplayName, 
                                    this.Identity.IsAnonymous ? "1" : "0",
                                    this.DisplayName,
                                    agentid,
                                    agentname,
                                    this.Status, 
                                    this.BeginTime.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss"),
                                    this.ActiveTime.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss"),
                                    this.Email,
                                    this.Department ,
                                    this.Question,
                                    this.Culture ,
                                    this.Browser,
                                    this.Platform,
                                    this.IPAddress ,
                                    this.Url,
                                    this.Referrer,
                                    this.GetSessionCount().ToString(),
                                    this.CustomData
			};

			type = "CUSTOMER";
			return true;
		}

		/// <summary>
		/// Unlike GetItemInfo, the times here are written in local time. The agent attributes
		/// appear only when an agent is assigned.
		/// </summary>
		public override void Dump(System.Xml.XmlWriter writer)
		{
			base.Dump (writer);
			writer.WriteAttributeString("status", Status );
			writer.WriteAttributeString("userid", this.Identity.UniqueId);
			writer.WriteAttributeString("username", this.Identity.DisplayName);
			writer.WriteAttributeString("displayname", this.DisplayName );

			writer.WriteAttributeString("begintime", this.BeginTime.ToString( "yyyy-MM-dd HH:mm:ss") );
			writer.WriteAttributeString("activetime", this.ActiveTime.ToString( "yyyy-MM-dd HH:mm:ss") );

			writer.WriteAttributeString("email", this.Email );
			writer.WriteAttributeString("department", this.Department );
			writer.WriteAttributeString("question", Question );
			writer.WriteAttributeString("culture", Culture );
			writer.WriteAttributeString("browser", Browser );
			writer.WriteAttributeString("platform", Platform );    
			writer.WriteAttributeString("ipaddress", this.IPAddress );         
			writer.WriteAttributeString("url", Url );

			writer.WriteAttributeString("referrer", this.Referrer );

			if( this.Agent != null )
			{
				writer.WriteAttributeString("agentid", this.Agent.UniqueId );
				writer.WriteAttributeString("agentname", this.Agent.DisplayName );
			}
		}

		protected internal override void Maintain ()
		{
			base.Maintain ();

			// This idle span is taken once, so the 30-second check below uses the time as of
			// entry.
			TimeSpan spanRemove = DateTime.Now - this.ActiveTime;
            
			if( this.Status == "WAIT" )
			{
				// A waiting item idle for more than 15 seconds whose activity began more than 5
				// seconds after it was created is removed and reported as missed. The return stops
				// the 30-second rule from removing it again. For example, with BeginTime at 0,
				// ActiveTime at 3 and now at 20, the 3-second span fails the 5-second test, so
				// nothing happens until now passes 33, when it expires without feedback.
				if( (DateTime.Now - ActiveTime).TotalSeconds > 15 )
				{
					// 等待队列，长时间无活动，发一个通知mail
					if( ( this.ActiveTime - this.BeginTime ).TotalSeconds > 5 )
					{
						// The mail body below uses only fields captured before this call, so
						// removing the item first does not change what is sent.
						Place.Manager.RemovePlaceItem( this, "EXPIRED" );
						string body = String.Format( 
							"Customer - {0}\r\nEmail - {1}\r\nDepartment - {2}\r\nIP - {3}\r\nCulture - {4}\r\nWaited - {5}\r\nQuestion - {6}\r\nCustomData -{7}\r\n",
							this.DisplayName,
							this.Email,
							this.Department,
							this.IPAddress,
							this.Culture,
							this.ActiveTime-this.BeginTime,
							this.Question,
							this.CustomData
							);

						SupportAgentChannel agentChannel = (SupportAgentChannel)Portal.GetPlace( "SupportAgent" );
						agentChannel.AddFeedback (
							new GeneralChatIdentity(  "SYSTEM", false, "SYSTEM:SYSTEM", "127.0.0.1" ), 
							"SYSTEM",
							Email, 
							"MISSED CONVERSATION : " + this.DisplayName + "/" + this.Department, 
							body );
						return;
					}
				}
			}
			if( spanRemove.TotalSeconds > 30 )
			{
				Place.Manager.RemovePlaceItem( this, "EXPIRED" );
			}

		}
	}

	/// <summary>
	/// An item telling the agent who sends or transfers a customer and the target agent about the
	/// hand-off. It is visible only to those two.
	/// </summary>
	public class SupportGoSessionItem : ChatPlaceItem
	{
		private ChatIdentity _customerid;
		private ChatPlaceUser _sender;
		private ChatPlaceUser _user;
		private bool  _transfer;

		public SupportGoSessionItem ( ChatPlace place, ChatPlaceUser sender, ChatIdentity customerid, ChatPlaceUser agent, bool transfer ) : base ( place )
		{
			this._customerid = customerid;
			this._sender = sender;
			this._user = agent;
			this._transfer = transfer;
		}

		public bool Transfer
		{
			get{ return _transfer; }
		}

		public ChatIdentity CustomerId
		{
			get
			{
				return this._customerid;
			}
		}

		public ChatPlaceUser Sender
		{
			get
			{
				return this._sender;
			}
		}

		public ChatPlaceUser Agent
		{
			get
			{
				return this._user;
			}
		}

		public override bool IsVisibleConnection(ChatConnection conn)
		{
			if( conn.Identity == this._sender.Identity )
			{
				return true;
			}

			if( conn.Identity == this._user.Identity )
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// The fields are the customer id and name, the target agent's id and name, "1" or "0" for
		/// a transfer, and the sender's name.
		/// </summary>
		protected override bool GetItemInfo ( ChatConnection conn, string formsg, out string type, out string[] args)
		{
			type = "GOSESSION";
			args = new string[]{ this._customerid.UniqueId, this._customerid.DisplayName, 
									 this._user.Identity.UniqueId, this._user.DisplayName,
									 this._transfer ? "1" : "0",
                                     this._sender.DisplayName};

			return true; 
		}

		protected internal override void OnConnectionRemoved(ChatConnection conn)
		{
			base.OnConnectionRemoved (conn);
			// Losing the target agent's connection expires the item. The sender leaving only drops
			// it from the related connections.
			if( conn.Identity == _user.Identity )
			{
				Place.Manager.RemovePlaceItem( this, "EXPIRED" );
			}
		}
	}


	/// <summary>
	/// A chat channel for one customer, which owns that customer's item and the persisted
	/// SupportSession record.
	/// </summary>
	public class SupportSessionChannel : ChatChannel
	{
		private ChatIdentity _customerid;
		private SupportCustomerItem _customeritem;
		public SupportSessionChannel( ChatPortal portal, string name, SupportCustomerItem customeritem ) : base( portal, name )
		{
			this._customeritem = customeritem;
			this._customerid = customeritem.Identity;

			this.AutoAwayMinute = 3;
		}

		public ChatIdentity CustomerIdentity
		{
			get
			{
				return this._customerid;
			}
		}

		public override string PlaceTitle
		{
			get
			{
				return this._customeritem.DisplayName;
			}
		}

		/// <summary>
		/// This reports expired once 30 seconds pass after ActivateTime.
		/// </summary>
		public override bool IsExpired
		{
			get
			{
				TimeSpan span = DateTime.Now - this.ActivateTime;
				return span.TotalSeconds > 30;
			}
		}

		/// <summary>
		/// This stays null until RestoreSession or EnsureSession sets it, and a non-null value
		/// means the session record exists.
		/// </summary>
		private SupportSession _dbsession;

		/// <summary>
		/// Attaching an existing record means AddItem and EnsureSession will not create another.
		/// </summary>
		public void RestoreSession(SupportSession session)
		{
			this._dbsession = session;
		}

		protected internal override void AddItem(ChatPlaceItem item)
		{
			base.AddItem (item);

            // not new channel, but new session
			if( this._dbsession != null )
			{
                return;
			}

            // new channel item, need new session
            if (item is ChatPlaceUser && this.GetAllUsers().Length >= 2)
            {
                this.EnsureSession();
            }
        }

		/// <summary>
		/// This creates the record only once and copies the customer item's details into it. It
		/// reads Agent.UniqueId, so the customer item must have an agent by then.
		/// </summary>
		private void EnsureSession()
		{
			if( this._dbsession != null )
			{
				return;
			}

			SupportSession dbsession = new SupportSession();
			dbsession.BeginTime = DateTime.Now;
			dbsession.ActiveTime = DateTime.Now;
			dbsession.CustomerId = this._customeritem.Identity.UniqueId;

			dbsession.DisplayName = this._customeritem.DisplayName;
			dbsession.Email = this._customeritem.Email;
			dbsession.Browser = this._customeritem.Browser;
			dbsession.IPAddress = this._customeritem.IPAddress;
			dbsession.Platform = this._customeritem.Platform;
			dbsession.Culture = this._customeritem.Culture;

			dbsession.AgentUserId = this._customeritem.Agent.UniqueId;

			dbsession.Url = this._customeritem.Url;
			dbsession.Referrer = this._customeritem.Referrer;

			// Department 0 stays when no name matches, ignoring case. If several match, the last
			// one wins.
			dbsession.DepartmentId = 0;
			SupportDepartment[] departments = this.Portal.DataManager.GetDepartments();
			foreach( SupportDepartment dbdept in departments )
			{
				if( String.Compare( dbdept.Name, this._customeritem.Department, true ) == 0 )
				{
					dbsession.DepartmentId = dbdept.DepartmentId;
				}
			}

			// Question and CustomData are stored as attributes of a CustomerData element, with
			// InitFlag set to "1".
			XmlDocument doc = new XmlDocument();
			doc.LoadXml("<CustomerData />");
			doc.DocumentElement.SetAttribute( "Question", this._customeritem.Question );
			doc.DocumentElement.SetAttribute( "CustomData", this._customeritem.CustomData );

			doc.DocumentElement.SetAttribute( "InitFlag", "1" );
			dbsession.SessionData = doc.InnerXml;

			this.Portal.DataManager.CreateSession( dbsession );
			this._dbsession = dbsession;
		}

		public override void Dump(System.Xml.XmlWriter writer)
		{

            // The session is ensured first because the attributes below read _dbsession.
            EnsureSession();

			writer.WriteAttributeString("department", this._customeritem.Department );
			writer.WriteAttributeString("agentid", _customeritem.Agent.UniqueId  );
			writer.WriteAttributeString("agentname", _customeritem.Agent.DisplayName  );

			writer.WriteAttributeString("customerip", this._customerid.IPAddress );
			writer.WriteAttributeString("customerid", this._customerid.UniqueId  );
			writer.WriteAttributeString("customername", this._customerid.DisplayName );
			writer.WriteAttributeString("sessionbegin", this._dbsession.BeginTime.ToString("yyyy-MM-dd HH:mm:ss") );
			writer.WriteAttributeString("sessionactive", this._dbsession.ActiveTime.ToString("yyyy-MM-dd HH:mm:ss") );

			// Both spans are in whole seconds up to now: one from session start, one from the last
			// activity.
			writer.WriteAttributeString("sessionspan", (DateTime.Now - this._dbsession.BeginTime).TotalSeconds.ToString("0") );
			writer.WriteAttributeString("sessionstop", (DateTime.Now - this._dbsession.ActiveTime).TotalSeconds.ToString("0") );

			writer.WriteAttributeString("sessionbrowser", _dbsession.Browser  );
			writer.WriteAttributeString("sessionplatform", _dbsession.Platform  );
			writer.WriteAttributeString("sessionculture", this._dbsession.Culture );

			writer.WriteAttributeString("sessionrating", this._dbsession.AgentRating.ToString() );
			base.Dump (writer);
		}

		public override string Location
		{
			get
			{
				return "Support";
			}
		}

		protected override ChatManager CreateManagerInstance()
		{
			return new SupportChannelManager( this );
		}

		public override bool IsModerator(ChatIdentity identity)
		{
			// Agents are moderators here, so ChatModerateItem instances in this channel are shown
			// to agents.
			return Portal.DataManager.IsAgent( identity.UniqueId );
		}

        protected internal override void ValidateIdentity(ChatIdentity identity)
        {
            // Checks run in order after the base check. An anonymous identity already in the
            // place, the channel's own customer and any agent are accepted. Everyone else gets an
            // exception.
            base.ValidateIdentity(identity);

            if (identity.IsAnonymous && this.FindUser( identity.UniqueId ) != null )
            {
                // if is anonymous, and was in place, that is ok
                return;
            }

            if( this._customerid == identity )
            {
                return;
            }

            if( Portal.DataManager.IsAgent(identity.UniqueId ) )
            {
                return;
            }

            throw new Exception("Require Agent Or Customer");
        }

		protected override void LogMessage(ChatConnection conn, ChatIdentity targetidentity, bool whisper, string text, string html)
		{
			// Every logged message makes sure a session exists and refreshes and persists its
			// ActiveTime before queuing the asynchronous log entry.
			EnsureSession();

			this._dbsession.ActiveTime = DateTime.Now;
			this.Portal.DataManager.UpdateSession( this._dbsession );
			this.Portal.DataManager.AsyncLogSupportMessage( 
				this,
				this._dbsession,
				"USER",
				conn.Identity,
				targetidentity,
				text,html );
		}

		public void SetOwnerAgent( ChatIdentity agentid )
		{
            // The agent is set on the customer item first, because EnsureSession copies
            // AgentUserId from it when it creates the record.
            _customeritem.Agent = agentid;
			
            EnsureSession();

			this._dbsession.AgentUserId = agentid.UniqueId;

			this.Portal.DataManager.UpdateSession( this._dbsession );
		}

        public override bool PreProcessCTSMessage(ChatConnection conn, string msgid, string[] args, NameValueCollection nvc)
        {
            // Returning true means the message was handled here and the base class is skipped.
            // SENDFILE needs an agent sender, with args[1] the file name and args[2] base64 data.
            if (msgid == "LSAGENT_COMMAND" && args[0] == "SENDFILE" && this.Portal.DataManager.IsAgent(conn.Identity.UniqueId))
            {
                this.SaveFile(conn, args[1], args[2]);
                return true;
            }
            // Customer commands are matched here without checking the sender's identity. The
            // cobrowse ones send the full args, including the command in args[0], to every
            // connection in the channel.
            if (msgid == "LSCUSTOMER_COMMAND")
            {
                string cmd = args[0];
                if (cmd == "SENDTOEMAIL")
                {
                    this.SendToEmail(conn, args[1]);
                    return true;
                }
                if( cmd == "SETAGENTRATING" )
                {
                    this.SetAgentRating( conn, args[1] );
                    return true;
                }
                if (cmd == "COBROWSE_START")
                {
                    foreach (ChatConnection c in this.GetAllConnections())
                    {
                        this.Manager.PushSTCMessage(c, "COBROWSE_START", null, args );
                    }
                    return true;
                }
                if (cmd == "COBROWSE_STOP")
                {
                    foreach (ChatConnection c in this.GetAllConnections())
                    {
                        this.Manager.PushSTCMessage(c, "COBROWSE_STOP", null, args);
                    }
                    return true;
                }
                if (cmd == "COBROWSE_UPDATE")
                {
                    foreach (ChatConnection c in this.GetAllConnections())
                    {
                        this.Manager.PushSTCMessage(c, "COBROWSE_UPDATE", null, args );
                    }
                    return true;
                }
            }

            // A non-agent sender gets false here without reaching the base handler.
            if (msgid == "LSAGENT_COMMAND")
            {
                // only agent can send this message
                if (!this.Portal.DataManager.IsAgent(conn.Identity.UniqueId))
                {
                    // Deny hacker
                    return false;
                }
                string cmd = args[0];
                if (cmd == "COBROWSE_START")
                {
                    foreach (ChatConnection c in this.GetAllConnections())
                    {
                        this.Manager.PushSTCMessage(c, "COBROWSE_START", null, args );
                    }
                    return true;
                }
                if (cmd == "COBROWSE_STOP")
                {
                    foreach (ChatConnection c in GetAllConnections())
                    {
                        this.Manager.PushSTCMessage(c, "COBROWSE_STOP", null, args);
                    }
                    return true;
                }
                if (cmd == "COBROWSE_UPDATE")
                {
                    foreach (ChatConnection c in GetAllConnections() )
                    {
                        this.Manager.PushSTCMessage(c, "COBROWSE_UPDATE", null, args );
                    }
                    return true;
                }
            }

            return base.PreProcessCTSMessage(conn, msgid, args, nvc);
        }

		/// <summary>
		/// The decoded bytes are written to a new file under the application root at
		/// ZalroRioSendFiles/yyyy-MM-dd/&lt;new guid&gt;.licx, creating the folder if needed. The
		/// client is sent a DownloadFile.ashx link carrying the date, guid, URL-encoded original
		/// name and MIME type, with the byte count.
		/// </summary>
		public void SaveFile( ChatConnection conn, string filename, string base64data )
		{

			byte[] bytes = Convert.FromBase64String( base64data );

			string mime = MimeTypes.GetMimeType( filename );

			string datestr = DateTime.Now.ToString("yyyy-MM-dd");

			string randstr = System.Guid.NewGuid().ToString();

			string virpath = "ZalroRioSendFiles/" + datestr + "/" +randstr+ ".licx";

			string filepath = Path.Combine( HttpRuntime.AppDomainAppPath, virpath );

			string physicalDir = Path.GetDirectoryName( filepath );

			if( !Directory.Exists( physicalDir ) )
			{
				Directory.CreateDirectory( physicalDir );
			}

			using( FileStream fs = new FileStream( filepath, FileMode.Create, FileAccess.Write ))
			{
				fs.Write( bytes, 0, bytes.Length );
			}

			string fileurl = "DownloadFile.ashx?date=" + datestr + "&guid=" + randstr + "&filename="+HttpUtility.UrlEncode(filename) + "&mime=" + mime;

            SendFileMessage(conn, null, filename, bytes.Length, fileurl, mime);

		}

		public void SendToEmail( ChatConnection conn, string email )
		{
			// Without a session record there is no history, so nothing is mailed.
			if( this._dbsession == null )
			{
				return;
			}

			StringBuilder builder = new StringBuilder();

			ChatMsgData[] msgs = this.Portal.DataManager.LoadSessionMessages( this._dbsession.SessionId );
			// The loaded order is reversed before each message is written as a "sender : text"
			// line.
			Array.Reverse( msgs );
			foreach( ChatMsgData msg in msgs )
			{
				builder.Append( msg.Sender ).Append(" : ").Append( msg.Text );
				builder.Append("\r\n");
			}

			string subject = DateTime.Now.ToString("MM-dd HH:mm ") + _customeritem.DisplayName + " : LiveSupport messages history with " + _customeritem.Agent.DisplayName ;

            ChatSystem.Instance.SendMail(subject, builder.ToString(), email);
		}

		/// <summary>
		/// Ratings outside 0 to 5 and repeats of the current rating are ignored. A new rating, such
		/// as "4" replacing 3, is saved and then sent as LSAGENTRATING, using the original string,
		/// to every connection in the channel.
		/// </summary>
		public void SetAgentRating( ChatConnection conn, string ratingstr )
		{
			int rating = Int32.Parse( ratingstr );

			if( rating < 0 || rating > 5 )
				return;

			this.EnsureSession();

			if( this._dbsession.AgentRating == rating )
				return;

			this._dbsession.AgentRating = rating;
			this.Portal.DataManager.UpdateSession( this._dbsession );
			foreach( ChatConnection c in this.GetAllConnections() )
			{
				this.Manager.PushSTCMessage( c, "LSAGENTRATING", null, new string[]{ ratingstr } );
			}
		}

	}
}
