/*
 * Serves chat AJAX posts as an asynchronous ASP.NET handler, keeping per-request state in instance
 * fields. BeginProcessRequest reads METHOD. PARTIALMESSENGER and OPENCONTACT write plain text
 * straight to the response. Every other method first runs Prepare to parse the form into the place
 * name, args, nvc and cookie, then resolves a logged-on or guest identity. The request is then
 * either forwarded to a cluster or run against the place's manager under a portal lock, leaving a
 * ChatResponse in res. EndProcessRequest serializes that response, or first finishes a pending
 * SYNCDATA, as XML.
 */
using System;
using System.Web;
using System.Collections.Specialized;
using System.Xml;

namespace ZalroRio
{
	public class ChatAjaxHandler: IHttpAsyncHandler
	{
		/// <summary>
		/// Filled from COOKIE_ form fields in Prepare, then replaced by the response's cookie in
		/// EndProcessRequest before being written back.
		/// </summary>
		ChatCookie cookie = new ChatCookie();
		string placename;
		string[] args = new string[0];
		NameValueCollection nvc = new NameValueCollection();
		string method;
		/// <summary>
		/// Set during BeginProcessRequest on synchronous paths; stays null for a SYNCDATA call
		/// still pending, until EndProcessRequest calls EndSyncData.
		/// </summary>
		ChatResponse res;
		/// <summary>
		/// Set only on the non-cluster path; EndProcessRequest needs it to complete a pending
		/// SyncData.
		/// </summary>
		ChatPlace place;

		private HttpContext context;

		/// <summary>
		/// Must run after BeginProcessRequest has set method, since a null method is rejected.
		/// int.Parse throws on a missing or non-numeric count; the caller turns any exception into
		/// a 500. Each count is capped by the number of form fields: with 5 fields, ARGCOUNT=6 is
		/// rejected.
		/// </summary>
		private void Prepare()
		{
			ChatUtility.CheckQueryString( context );

			placename = context.Request.Form["PLACE"];
			if( placename == null || method == null )
			{
				throw new Exception("Invalid Request!");
			}

			int argcount = int.Parse(context.Request.Form["ARGCOUNT"]);
			if( argcount < 0 || argcount > context.Request.Form.Count )
			{
				throw new Exception("Invalid Request!");
			}
			args = new string[argcount];
			for(int i=0;i<argcount;i++)
			{
				// A missing ARGn field leaves a null entry rather than failing.
				args[i] = context.Request.Form["ARG" + i.ToString()];
			}

			int nvccount = int.Parse(context.Request.Form["NVCCOUNT"]);
			if( nvccount < 0 || nvccount > context.Request.Form.Count )
			{
				throw new Exception("Invalid Request!");
			}
			for(int i=0;i<nvccount;i++)
			{
				string key = context.Request.Form["KEY" + i.ToString()];
				string val = context.Request.Form["VAL" + i.ToString()];
				// Add appends, so a repeated key keeps every value under that key.
				nvc.Add( key , val );
			}

			string str;
			str = context.Request.Form["COOKIE_ResponseId"];
			if( str != null )
			{
				cookie.ResponseId = int.Parse(str);
			}

			str = context.Request.Form["COOKIE_ConnectionId"];
			if( str != null )
			{
				cookie.ConnectionId = new ChatGuid(str);
			}

			str = context.Request.Form["COOKIE_ConnectionKey"];
			if( str != null )
			{
				// A malformed value throws FormatException, which also ends as a 500.
				cookie.ConnectionKey = new Guid(str);
			}

			str = context.Request.Form["COOKIE_GuestName"];
			if( str != null )
			{
				cookie.GuestName = str;
			}

			str = context.Request.Form["COOKIE_Password"];
			if( str != null )
			{
				cookie.Password = str;
			}
		}

		public bool IsReusable
		{
			// Per-request state lives in fields, so one instance cannot serve two requests.
			get{return false;}
		}

		#region Handle METHOD

		private bool IsValidIdentity(AppChatIdentity identity)
		{
			if( identity == null ) return false;
			return true;
		}


		/// <summary>
		/// Represents work that already finished. The constructor invokes the callback at once, so
		/// ASP.NET moves straight on to EndProcessRequest. The wait handle is created lazily and is
		/// already signaled.
		/// </summary>
		private class CompletedAsyncResult : IAsyncResult
		{
			public object	_state;

			public CompletedAsyncResult( AsyncCallback cb , object state )
			{
				_state = state;
				if( cb != null ) cb( this );
			}

			public object AsyncState{get{return _state;}}
			public bool CompletedSynchronously{get{return true;}}
			public bool IsCompleted{get{return true;}}

			private System.Threading.ManualResetEvent mre;
			public System.Threading.WaitHandle AsyncWaitHandle{get{
				lock(this)
				{
					if( mre == null )
					mre = new System.Threading.ManualResetEvent(true);
					return mre;
				}
			}}
		}


		public IAsyncResult BeginProcessRequest(HttpContext context, AsyncCallback cb, object extraData)
		{
			this.context = context;
			this.method = context.Request.Form["METHOD"];

			if( method == "PARTIALMESSENGER" )
			{
				this.ExecutePartialMessenger();
				return new CompletedAsyncResult(cb,extraData);
			}
			else if( method == "OPENCONTACT" )
			{
				this.ExecuteOpenContact();
				return new CompletedAsyncResult(cb,extraData);
			}
			else
			{
				try
				{
					Prepare();
				}
				catch(Exception ex)
				{
					// EndProcessRequest checks this status and adds nothing after the error text.
					context.Response.StatusCode = 500;
					context.Response.Write("error " + ex.Message );
					return new CompletedAsyncResult(cb,extraData);
				}

				AppChatIdentity identity = ChatProvider.Instance.GetLogonIdentity();

				if( !IsValidIdentity(identity) )
				{
					// GUEST
					string name = cookie.GuestName;
					if( name != null ) name = name.Trim();

					if(name == null || name.Length == 0)
					{
						// Auto Generate Name

						bool auto = ChatWebUtility.GetConfig("AutoGenerateAnonymousName") != "False";
						if( auto )
						{
							// Yields "Guest_" followed by the first four characters of a new Guid
							// string, and stores it so later requests reuse it.
							cookie.GuestName = name = "Guest_" + Guid.NewGuid().ToString().Substring(0,4);
						}
						else
						{
							res = new ChatResponse();
							res.Cookie = cookie;

							placename = context.Request.Form["PLACE"];
							// Case-insensitive match: the messenger place asks for a login, any
							// other place asks only for a name.
							if( 0 == string.Compare(placename , "messenger" , true) )
								res.ReturnCode = "NEEDLOGIN";
							else res.ReturnCode = "NEEDNAME";

							return new CompletedAsyncResult(cb,extraData);
						}
					}

					string uniqueid = ChatWebUtility.InitUniqueId();
					identity = new AppChatIdentity(name , true , uniqueid , ChatWebUtility.GetIP(context));
				}


				if( ClusterSupport.IsClusterClient )
				{
					// The whole request, including the resolved guest identity, is handed to the
					// cluster, which supplies the response.
					res = ClusterSupport.Client_Request( method , this.placename , identity , cookie , args , nvc);
				}
				else
				{
					ChatPortal portal = ChatSystem.Instance.GetCurrentPortal();
					// Serializes the place lookup and the manager calls against other requests on
					// the same portal.
					lock(portal)
					{
						place = portal.GetPlace( this.placename );
						if( place == null )
						{
							res = new ChatResponse();
							res.Cookie = cookie;
							res.ReturnCode = "NOPLACE";
							return new CompletedAsyncResult(cb,extraData);
						}

						if( method == "SYNCDATA" )
						{
							// The manager receives cb itself. If it finishes later, r goes back to
							// ASP.NET and res stays null until EndProcessRequest.
							IAsyncResult r = place.Manager.BeginSyncData(identity , cookie , args , nvc , cb , extraData );
							if( r.CompletedSynchronously ) // almost run to here directly
							{
								// The result is taken now, and the returned object gets a null
								// callback so cb is not invoked a second time.
								res = place.Manager.EndSyncData( r );
								// BeginSyncData has called cb already.
								return new CompletedAsyncResult(null,extraData);
							}
							else
								return r;
						}
						else
						{
							try
							{
								if( method == "CONNECT" )
								{	
									res = place.Manager.Connect(identity , cookie , nvc);
								}
								else if( method == "DISCONNECT" )
								{	
									res = place.Manager.Disconnect(identity , cookie);
								}
								else
								{
									// Unknown methods reach the catch below, are logged and
									// rethrown out of BeginProcessRequest.
									throw new Exception("INVALID METHOD:" + method);
								}
							}
							catch(Exception ex)
							{
								ChatSystem.Instance.LogException(ex);
								throw;
							}
						}
					} // End lock portal

				} // End Casual method

				// Reached after cluster forwarding or CONNECT/DISCONNECT, with res already set.
				return new CompletedAsyncResult(cb,extraData);
			}
		}

		/// <summary>
		/// Returns early for the plain-text methods and for a prior 500; otherwise it must produce
		/// XML from res.
		/// </summary>
		public void EndProcessRequest(IAsyncResult result)
		{
			// A request that failed in Prepare has its error (500) written already.
			if( method == "PARTIALMESSENGER"
				|| method == "OPENCONTACT"
				|| context.Response.StatusCode == 500 )
				return;

			// Responses are per-poll state, so browser and proxy caching is disabled.
			context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
			context.Response.Cache.SetAllowResponseInBrowserHistory(false);
			context.Response.Expires = 0;
			context.Response.ContentType = "text/xml";
			
			try
			{
				if( res == null )
				{
					// CHECK SyncData
					if( method == "SYNCDATA" && place != null )
					{
						lock(place.Portal)
						{
							// Completes a SyncData that did not finish synchronously, using the
							// IAsyncResult ASP.NET passes back.
							res = place.Manager.EndSyncData( result );
						}
					}
				}
				if( res == null ) 	// for safe!
				{
					throw new Exception("Request not handled");
				}

				// The manager's cookie supersedes the request's, so the client echoes the updated
				// values next time.
				cookie = res.Cookie;

				XmlWriter w = new XmlTextWriter( context.Response.OutputStream , System.Text.Encoding.UTF8);

				w.WriteStartElement("response");
				w.WriteAttributeString("QueuePosition" , res.QueuePosition.ToString() );
				w.WriteAttributeString("ReturnCode" , res.ReturnCode );
				if( res.ServerMessage != null )  w.WriteAttributeString("ServerMessage" , res.ServerMessage );

				w.WriteStartElement("cookie");

				w.WriteAttributeString("ResponseId" , cookie.ResponseId.ToString() );
				if( cookie.GuestName != null )  w.WriteAttributeString("GuestName" , cookie.GuestName );
				if( cookie.Password != null )  w.WriteAttributeString("Password" , cookie.Password );
				if( cookie.ConnectionId != null )  w.WriteAttributeString("ConnectionId" , cookie.ConnectionId.ToString() );
				w.WriteAttributeString("ConnectionKey" , cookie.ConnectionKey.ToString() );

				w.WriteEndElement(); // cookie

				if( res.Messages != null )
				{
					foreach(string m in res.Messages)
					{
						w.WriteStartElement("message");
						w.WriteAttributeString("value" , m );
						w.WriteEndElement();
					}
				}
				w.WriteEndElement(); // response
				w.Flush();
			}
			catch(Exception ex)
			{
				// Discards any partial response XML already buffered, so the client receives only
				// the exception element.
				context.Response.Clear();
				XmlWriter xw = new XmlTextWriter( context.Response.OutputStream , System.Text.Encoding.UTF8);
				xw.WriteStartElement("exception");
				xw.WriteAttributeString("t",ex.GetType().FullName);
				xw.WriteAttributeString("message",ex.Message);
				xw.WriteAttributeString("stacktrace",ex.StackTrace);
				xw.WriteString( ex.ToString() );
				xw.WriteEndElement();
				xw.Flush();
			}
		}

		#region Partial Messenger
		/// <summary>
		/// Writes plain text rather than XML; EndProcessRequest skips this method.
		/// </summary>
		private void ExecutePartialMessenger()
		{
			AppChatIdentity identity = ChatProvider.Instance.GetLogonIdentity();
			if( !this.IsValidIdentity(identity) )
			{
				context.Response.Write( "NEEDLOGIN" );
				return;
			}

			context.Response.Write( ChatApi.ExecutePartialMessenger(identity) );

		}


		#endregion

		#region Open Contact
		/// <summary>
		/// Writes output only when no user is logged on; success produces an empty body.
		/// </summary>
		private void ExecuteOpenContact()
		{
			AppChatIdentity identity = ChatProvider.Instance.GetLogonIdentity();
			if( !this.IsValidIdentity(identity) )
			{
				context.Response.Write( "NEEDLOGIN" );
				return;
			}

			string contact = context.Request.Form[ "CONTACT" ];
			contact = ChatProvider.Instance.ToUserId( contact );

			ChatApi.ExecuteOpenContact( identity , contact );

		}
		#endregion


		#endregion
		public void ProcessRequest(HttpContext context)
		{
			// Only the asynchronous Begin/End pair is used.
			throw new NotSupportedException();
		}
	}
}
