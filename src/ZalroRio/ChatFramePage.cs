/*
 * Serves a browser chat frame for one chat place. Each browser gets a GUID client id kept in the
 * CCFSClientId cookie. The per-client state (identity, place, cookie, queues and pending sync)
 * lives in the ASP.NET cache under that id, so it carries over between requests. GetMessageHtml
 * connects on demand and calls DoSync, which sends queued outgoing messages with BeginSyncData.
 * SyncCallback collects the server's replies into stc, and the next DoSync turns them into HTML
 * through HandleSTC and FormatMessage, while GetOnlineHtml lists the users visible in the place.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data.SqlClient;
using System.Collections.Specialized;
using System.Collections;
using System.Text;
using System.Web.Caching;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace ZalroRio
{
    public class ChatFramePage : ChatPageBase
    {		
        private Guid _clientid;

        private string _placename;

        /// <summary>
        /// Per-client state shared between page requests and the static SyncCallback: cts holds
        /// outgoing message strings, stc holds incoming ones, messagehtmls holds the rendered
        /// lines, and syncing holds the pending BeginSyncData result or null.
        /// </summary>
        class ClientData
		{
			public ChatIdentity identity;
			
			public ChatPlace    place;
			
			public ChatPlaceUser myinfo;

			/// <summary>
			/// A null id never matches; otherwise the own identity's unique id is compared ignoring
			/// case.
			/// </summary>
			public bool IsMyInfo(  string userid)
			{
				if( userid == null )
					return false;
	
				return String.Compare(identity.UniqueId , userid , true )==0;
			}

			public ChatCookie cookie = new ChatCookie();
			
			public bool connected = false ;

			public Queue messagehtmls = new Queue() ;

			public ArrayList cts = new ArrayList();

			public ArrayList stc = new ArrayList();

			public IAsyncResult  syncing = null;
        }

        private ClientData _clientdata;

        private string _guestname;

        private string _password;

        /// <summary>
        /// Only attaches an Obsolete warning; it returns the control's ClientID, which is unrelated
        /// to the GUID in ClientId.
        /// </summary>
        [Obsolete("take care.. ", false)]
        public override string ClientID
        {
            get
            {
                return base.ClientID;
            }
        }

        public Guid ClientId
        {
            get
            {
                return _clientid; 
            }
        }

        public string PlaceName
		{
			get{ return _placename; }
		}

		/// <summary>
		/// Loads the state from the cache once per request and keeps it in _clientdata; on a cache
		/// miss it starts a fresh, disconnected state.
		/// </summary>
		private ClientData chatvars
		{
            get
            {
                if (_clientdata != null)
                        return _clientdata;

                _clientdata = (ClientData)Cache.Get(ClientId.ToString());

                if (_clientdata == null)
                {
                    ResetVars();
                }

                return _clientdata;
            }
        }
        
        private void ResetVars()
		{
            _clientdata = new ClientData();

            // Mono's cache throws when a NotRemovable item is inserted over an existing key.
            Cache.Remove(ClientId.ToString());
            // A sliding expiration of one minute: state left untouched for a minute is dropped,
            // and the next request then starts disconnected and connects again.
            Cache.Insert(ClientId.ToString(), _clientdata, null, DateTime.MaxValue, TimeSpan.FromMinutes(1), System.Web.Caching.CacheItemPriority.NotRemovable, null);
		}
		
		private void _Trace( string msg )
		{
		}

		public string GuestName
		{
			get{ return _guestname; }
			set{ _guestname = value; }
		}

		public string Password
		{
			get{ return _password; }
			set{ _password = value; }
		}



        protected override void OnInit(EventArgs e)
		{
            ChatUtility.CheckQueryString(this.Context);

			base.OnInit(e);

			//Get Parameters

			Response.Cache.SetCacheability(HttpCacheability.NoCache);
			Response.Cache.SetAllowResponseInBrowserHistory(false);
			Response.Cache.SetMaxAge(TimeSpan.Zero);

			_placename = Request.QueryString["Place"];
			_guestname = Request.Params["GuestName"];

			// A blank guest name counts as none.
			if (_guestname != null)
			{
				_guestname = _guestname.Trim();

				if (_guestname == "")
				{
					_guestname = null;
				}
			}

			_password	= Request.Params["Password"];
			
			// A fresh GUID is used and written to the cookie only when the browser has no
			// CCFSClientId cookie; otherwise the stored value is parsed back.
			_clientid = Guid.NewGuid();
			
			HttpCookie cfcookie = Request.Cookies["CCFSClientId"];

			if( cfcookie == null )
			{
				cfcookie = Response.Cookies["CCFSClientId"];
				cfcookie.Value = _clientid.ToString();
				cfcookie.Path = "/";

				// Unless the setting is the string False, the cookie lasts one day; with False it
				// ends with the browser session.
				if (ChatWebUtility.GetConfig("EnableLongTimeCookies") != "False")
				{
					cfcookie.Expires = DateTime.Now.AddDays(1);
				}
			}
			else
			{
				_clientid = new Guid(cfcookie.Value);
			}


		}


        string _reloadurl;

        /// <summary>
        /// The current query string with GuestName and Password set to this page's values.
        /// </summary>
        public string UrlQuery
        {
            get
            {
                string urlquery =  ChatWebUtility.ReplaceParam(Request.Url.Query , "GuestName", GuestName);
                urlquery = ChatWebUtility.ReplaceParam(urlquery, "Password", Password);

                return urlquery;
            }
        }

        public string ReloadURL
        {
            get
            {
                // Computed once per request: a reloadtime parameter set to 1 is appended when
                // absent, or its number is incremented in place, so ?Place=a&reloadtime=3&x=1
                // becomes ?Place=a&reloadtime=4&x=1.
                if (_reloadurl == null)
                {
                    string rawurl = Request.RawUrl;

                    string prefix = "reloadtime=";

                    int pos = rawurl.IndexOf(prefix);

                    if (pos == -1)
                    {
                        if (rawurl.IndexOf('?') != -1)
                            rawurl = rawurl + "&" + prefix + "1";
                        else
                            rawurl = rawurl + "?" + prefix + "1";
                    }
                    else
                    {
                        int pos2 = rawurl.IndexOf('&', pos + prefix.Length);

                        int n;
                        
                        if( pos2 == -1 )
                            n = int.Parse(rawurl.Substring(pos+prefix.Length));
                        else
                            n = int.Parse(rawurl.Substring(pos+prefix.Length , pos2 - (pos+prefix.Length)) );

                        string rest = pos2 == -1 ? "" : rawurl.Substring(pos2);

                        rawurl = rawurl.Substring(0, pos) + prefix + (n + 1).ToString() + rest; 
                    }

                    _reloadurl = rawurl;
                }

                return _reloadurl;
            }
        }

        private string _connectstatus;

        public string ConnectStatus
        {
            get { return _connectstatus; }
            set { _connectstatus = value; }
        }

        private string _connectstatusmessage;

        public string ConnectStatusMessage
        {
            get { return _connectstatusmessage; }
            set { _connectstatusmessage = value; }
        }

        public string ChannelTitle
        {
            get
            {
                if( chatvars.place != null )
                    return chatvars.place.PlaceTitle;

                // Placeholder shown before a place is known.
                return "Title";
            }
        }

		public void Connect()
		{
			// Starts from a new cached state, dropping any earlier connection data for this client
			// id.
			ResetVars();
	
			chatvars.identity = ChatWebUtility.GetLogonIdentity();
            
            // Without a logon, a guest identity is built from GuestName, a fresh unique id and the
            // client's address.
            if( chatvars.identity == null )
            {
                string guestid = ChatWebUtility.InitUniqueId();

                chatvars.identity = new AppChatIdentity( GuestName , true , guestid , this.Context.Request.UserHostAddress );
            }

			chatvars.cookie.GuestName = GuestName;
			chatvars.cookie.Password = Password;
			
			ChatResponse r;
			
			ChatPortal portal =  ChatSystem.Instance.GetCurrentPortal();

			lock( portal )
			{

                try
                {
                    chatvars.place = portal.GetPlace( PlaceName );
                    r = chatvars.place.Manager.Connect(chatvars.identity, chatvars.cookie, null);
                }
                catch (Exception e)
                {
                    _connectstatus = "ERROR";
                    _connectstatusmessage = e.ToString();

                    return;
                }

			    _connectstatus = r.ReturnCode;
			    _connectstatusmessage = r.ServerMessage;
			    
			    // Only READY counts as connected; the server's cookie then replaces the local one
			    // and is sent with every later sync.
			    if( r.ReturnCode == "READY" )
			    {
				    chatvars.connected = true;
				    chatvars.cookie = r.Cookie;
				    chatvars.myinfo = chatvars.place.FindUser( chatvars.identity.UniqueId );

				    AppendHtml("Connected", "Connection");
			    }
			}

	
		}

		public void Disconnect()
		{	
			if( chatvars.connected )
			{
				// The flag is cleared before the manager call, so the next GetMessageHtml will
				// connect again.
				chatvars.connected = false;
				
				lock( chatvars.place.Portal )
				{
					chatvars.place.Manager.Disconnect(chatvars.identity , chatvars.cookie);
				}
				
			}
		}

		private void AppendHtml(string html)
		{
			AppendHtml(html, "info");
		}

		private void AppendHtml(string html, string classname)
		{
			// The class name is written without quotes, so it must be a single word.
			chatvars.messagehtmls.Enqueue("<div class=" + classname + ">" + html + "</div>");
		}

		public void SendMessage(string text)
		{
			// Text sent before a connection exists is dropped.
			if( !chatvars.connected  )
				return;
			
			string strcts = ChatUtility.JoinToMsg("USER_MESSAGE" , null ,  
				text , null, null, null, "0" );

			chatvars.cts.Add(strcts);

			DoSync();
		}

		private void DoSync()
		{
			// Incoming messages are taken by swapping stc for a new list under the lock, then
			// rendered outside it.
			if( chatvars.stc.Count > 0 )
			{
				string[] stcs;

				// SyncCallback adds to stc under the portal's lock.
				lock( chatvars.place.Portal )
				{
					stcs = (string[])chatvars.stc.ToArray(typeof(string));
				
					chatvars.stc = new ArrayList();
				}

				foreach( string stc in stcs )
				{
					HandleSTC(stc);
				}
			}

			// While a sync is in flight, queued outgoing messages wait in cts for a later call.
			if( chatvars.syncing != null )
				return;

			lock( chatvars.place.Portal)
			{

                string[] ctss = new string[0];

                if (chatvars.cts != null )
                {
                    ctss = (string[])chatvars.cts.ToArray(typeof(string));

                    chatvars.cts = new ArrayList();
                }

				chatvars.syncing = chatvars.place.Manager.BeginSyncData(chatvars.identity , chatvars.cookie , 
					ctss , null, new AsyncCallback(SyncCallback) , chatvars);

				// When the call finished synchronously, the callback may already have cleared
				// syncing before this assignment set it, so it is cleared again here; otherwise no
				// further sync would start.
				if( chatvars.syncing.CompletedSynchronously == true )
				{
					chatvars.syncing = null;
				}
			}
            

		}

		/// <summary>
		/// Static and working only on the ClientData passed as async state, since it can run after
		/// the page that started the sync has finished.
		/// </summary>
		private static void SyncCallback(IAsyncResult ar)
		{
			ClientData data = (ClientData)ar.AsyncState;

			data.syncing = null;

			ChatResponse r;
			
			try
			{
				r = data.place.Manager.EndSyncData(ar);
			}
			catch( Exception e )
			{
				data.messagehtmls.Enqueue( "<div>" + HttpUtility.HtmlEncode(e.Message) + "</div>" );
				return;
			}

			// Any return code other than READY ends the session on the server and marks the client
			// disconnected.
			if( r.ReturnCode != "READY" )
			{
				data.connected = false;

				lock( data.place.Portal)
				{
					data.place.Manager.Disconnect(data.identity , data.cookie );
				}
			}
			else
			{
				data.cookie = r.Cookie;
				data.stc.AddRange( r.Messages );
			}
		}

		
		/// <summary>
		/// For USER_MESSAGE, the args are: 1 sender id, 2 sender name, 3 text, 4 HTML, 5 target id,
		/// 6 target name, and 7 equal to "1" marks the message as both whisper and offline. Info
		/// and error messages carry their text in args[0], and all other ids are ignored.
		/// </summary>
		private void HandleSTC(string msg)
		{
			string msgid;
			NameValueCollection nvc ; 
			string[] args;

			ChatUtility.SplitMsg(msg, out msgid, out nvc, out args);

			switch (msgid)
			{
				case "USER_MESSAGE" :
					ChatMsgData msgdata = new ChatMsgData();

					msgdata.SenderId = args[1];
					msgdata.Sender = args[2];
					
					msgdata.TargetId = args[5];
					msgdata.Target = args[6];
					msgdata.Whisper = msgdata.Offline= args[7]=="1";
											
					msgdata.Text = args[3];
					msgdata.Html = args[4];

					chatvars.messagehtmls.Enqueue(FormatMessage(msgdata , "USER"));
										
					break;

				case "SYS_INFO_MESSAGE" :
				case "SYS_ERROR_MESSAGE" :
					ChatMsgData msgdata2 = new ChatMsgData();

					msgdata2.Text = args[0];
					chatvars.messagehtmls.Enqueue(FormatMessage(msgdata2, "SYSTEM"));
					break;

				default:
					break;

			}
		}

		public string GetMessageHtml()
		{
			StringBuilder sb = new StringBuilder() ;

			if( !chatvars.connected )
			{
				Connect();
			}
			
			if( chatvars.connected  )
			{
				DoSync();
			}
			else
			{
                // Diagnostics: the request URL and the last connect status and message, all
                // HTML-encoded.
                sb.Append("<div class=Connection>" + Server.HtmlEncode(Request.Url?.ToString()) + "</div>");
                sb.Append("<div class=Connection> Not Connected Yet , Refresh the browser and try again .</div>");
				sb.Append( "<div class=Connection> " + Server.HtmlEncode(_connectstatus) + ":" + Server.HtmlEncode(_connectstatusmessage) + "</div>"  );
			}
			

			// Keeps the newest 40 lines, so with 45 queued the 5 oldest are dropped, and the rest
			// are written newest first.
			while( chatvars.messagehtmls.Count > 40 )
			{
				chatvars.messagehtmls.Dequeue();
			}

			ArrayList list = new ArrayList( chatvars.messagehtmls);

			list.Reverse();

			foreach( string strhtml in list )
			{
				sb.Append( strhtml );
			}

			return sb.ToString();
		}

		public string GetOnlineHtml()
		{
			// Two placeholder texts: "Loading.." before connecting, and "Loading..." while this
			// user is not yet found in the place.
			if( !chatvars.connected )
				return "Loading..";

			StringBuilder sb = new StringBuilder();

			ArrayList list = new ArrayList();

			ChatPlaceUser myinfo;

			// The user list is collected under the lock, with the own entry first and then the
			// others this user may see, and it is formatted after the lock is released.
			lock( chatvars.place.Portal )
			{
				
				myinfo = chatvars.place.FindUser(chatvars.identity.UniqueId);
				
				if( myinfo == null )
				{
					return "Loading..." ;
				}

				list.Add( myinfo );

				foreach( ChatPlaceUser info in chatvars.place.GetAllUsers())
				{
					if( info == myinfo )
					{
						continue;
					}

					if (myinfo.IsVisibleConnection(info.Connection))
					{
						list.Add(info);
					}
				}

			}

			foreach( ChatPlaceUser userinfo in list )
			{
				sb.Append("<div class=UserListItem>");
        
                sb.Append(FormatUser(userinfo));

                sb.Append("</div>");
            }

			return sb.ToString();	
		}

		private string FormatMessage( ChatMsgData msg , string type )
		{
            // Supplied HTML is used as is; otherwise the plain text is HTML-encoded, and null text
            // gives an empty body.
            string html = msg.Html;

            if (html == null || html == "")
            {
                html = msg.Text;

                if( html == null )
                    html = "";

                html = Server.HtmlEncode(html);
            }

            StringBuilder sb = new StringBuilder();

            switch (type)
            {
                case "USER":
                    // The class is WhisperUserMessage or UserMessage, plus MyMessage when this
                    // client sent the message.
                    sb.Append("<table class='");

                    if (msg.Whisper)
                        sb.Append("WhisperUserMessage");
                    else
                        sb.Append("UserMessage");

                    if (chatvars.IsMyInfo(msg.SenderId))
                    {
                        sb.Append(" MyMessage");
                    }

                    sb.Append("'><tr><td>");

                    // Users still in the place are shown with avatar and status; others fall back
                    // to the encoded name carried in the message.
                    ChatPlaceUser user = chatvars.place.FindUser(msg.SenderId);

                    if (user != null)
                        sb.Append(FormatUser(user));
                    else
                        sb.Append(Server.HtmlEncode(msg.Sender));

                    sb.Append("</td><td>");

                    // A whisper adds its own cell before "to", so whisper rows have one more cell
                    // than public ones.
                    if (msg.TargetId != null && msg.TargetId != "")
                    {
                        if (msg.Whisper)
                        {
                            sb.Append(" whisper ");
                            sb.Append("</td><td>");
                        }

                        sb.Append(" to ");

                        user = chatvars.place.FindUser(msg.TargetId);

                        if (user != null)
                            sb.Append(FormatUser(user));
                        else
                            sb.Append(Server.HtmlEncode(msg.Target));
                    }

                    sb.Append("</td><td> : </td><td style='");
                    sb.Append("'>");
                    sb.Append(html);
                    sb.Append("</td></tr></table>");
                    break;

                case "SYSTEM":
                    sb.Append("<span class='System'>");
                    sb.Append(html);
                    sb.Append("</span>");
                    break;

                default:
                    if (msg.Sender != null)
                    {
                        sb.Append(msg.Sender);
                        sb.Append(" : ");
                    }

                    sb.Append("<span>");
                    sb.Append(type + " : " + html);
                    sb.Append("</span>");
                    break;
            }

            return sb.ToString();
		}

		private string FormatUser(ChatPlaceUser user)
		{
            // Without an Avatar property the default image is used; otherwise the value is passed
            // to the DrawAvatar.Ashx handler.
            string avatar = user.Info.GetPublicProperty("Avatar");

            if (avatar == null)
                avatar = "Images/defaultavatar.gif";
            else
                avatar = "DrawAvatar.Ashx?Avatar=" + avatar;

            StringBuilder sb = new StringBuilder();

            sb.Append("<nobr>");
            sb.Append("<img src='");
            sb.Append(Server.HtmlEncode(avatar));
            sb.Append("' align='absmiddle'/>");
            sb.Append(" <span class='");

            // A reference comparison: only the identity object held in this client's state gets
            // the You class.
            if (user.Identity == chatvars.identity)
                sb.Append("You ");
            else
                sb.Append("User ");

            sb.Append("'>");
            sb.Append(Server.HtmlEncode(user.DisplayName));

            // The status is shown in brackets unless it is ONLINE.
            if (user.OnlineStatus != "ONLINE")
            {
                sb.Append(" (");
                sb.Append(Server.HtmlEncode(user.OnlineStatus));
                sb.Append(")");
            }

            sb.Append("</span>");
            sb.Append("</nobr>");

            return sb.ToString();
		}
    }
}
