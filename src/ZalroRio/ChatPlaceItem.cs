/*
 * This is the base for items that live in a chat place and are shown only to some of its
 * connections. A hashtable keyed by connection guid records which connections currently see the
 * item. The place calls the OnAdded, OnUpdated and OnRemoved hooks for the item's own lifecycle,
 * and the OnConnection hooks as connections join, change or leave. When a connection enters or
 * leaves the visible set, it gets ITEM_ADDED, ITEM_UPDATED or ITEM_REMOVED messages. Subclasses
 * decide who sees the item through IsVisibleConnection and supply the payload through GetItemInfo.
 */
using System;
using System.Collections.Specialized;
using System.Collections;
using System.Xml;

namespace ZalroRio
{
	public abstract class ChatPlaceItem : ChatPortalDataItem
	{
		public abstract bool IsVisibleConnection( ChatConnection conn );

        #region NameValueCollection props

        /// <summary>
        /// Runtime properties are created lazily and are never sent to clients, unlike infoProps.
        /// Reading before any value is set returns null.
        /// </summary>
        private NameValueCollection runproperty;

        public void SetRuntimeProperty( string name, string val )
        {
            if( runproperty == null )
            {
                runproperty = new NameValueCollection();
            }
            runproperty [ name ] = val;
        }
        public string GetRuntimeProperty( string name )
        {
            if( runproperty == null )
            {
                return null;
            }
            return runproperty[name];
        }

		/// <summary>
		/// Info properties go out as the name/value part of every message RenderItemInfo sends, and
		/// in ToString.
		/// </summary>
		protected NameValueCollection infoProps;
		public void SetInfoProperty( string name, string value )
		{
			if( infoProps == null )
			{
				infoProps = new NameValueCollection();
			}
			infoProps[name] = value;
		}

		public string GetInfoProperty( string name )
		{
			if( infoProps == null )
			{
				return null;
			}
			return infoProps[name];
		}

        #endregion

        /// <summary>
        /// This maps a connection's ObjectGuid to the connection for every connection that has been
        /// shown this item and not yet hidden or removed.
        /// </summary>
        private Hashtable _relatedConnections = new Hashtable();
        public ChatConnection[] GetRelativeConnections()
        {
            ChatConnection[] allconn = new ChatConnection[this._relatedConnections.Count];
            this._relatedConnections.Values.CopyTo(allconn, 0);
            return allconn;
        }

		/// <summary>
		/// The message is joined once and then pushed as the same string to each related
		/// connection.
		/// </summary>
		public void PushSTCMessageToRelativeConnections( string msgid, NameValueCollection infoprops, params string[] args )
		{
			string messageString = ChatUtility.JoinToMsg( msgid, infoprops, args );
			this.PushSTCMessageToRelativeConnections( messageString );
		}

        public virtual void PushSTCMessageToRelativeConnections(string message)
        {
            foreach (ChatConnection c in this._relatedConnections.Values)
            {
                this.Place.Manager.PushSTCMessage(c, message);
            }
        }

		public ChatPlaceItem( ChatPlace place ) : base(place.Portal)
		{
			this.place = place;
		}

		private ChatPlace place;
		public ChatPlace Place
		{
			get
			{
				return place;
			}
		}

        /// <summary>
        /// Hashtable.Add throws on a duplicate guid, so this expects a connection to be added only
        /// once.
        /// </summary>
        protected internal virtual void OnConnectionAdded( ChatConnection conn)
        {
            if (!this.IsVisibleConnection(conn))
            {
                return;
            }
            this._relatedConnections.Add(conn.ObjectGuid, conn);
            this.OnShowForConnection(conn);
        }
        /// <summary>
        /// Passing false means a connection that was already visible gets no ITEM_UPDATED. Only a
        /// change of visibility produces a message here.
        /// </summary>
        protected internal virtual void OnConnectionUpdated( ChatConnection conn)
        {
            CheckConnectionState(conn, false);
        }
		protected internal virtual void OnConnectionRemoved( ChatConnection conn )
		{
            this._relatedConnections.Remove(conn.ObjectGuid);
		}

        /// <summary>
        /// There are four outcomes. A connection that becomes visible is registered and shown. One
        /// that is still visible gets an update only when updateAware is true. One that becomes
        /// invisible is unregistered and hidden. One that stays invisible gets nothing.
        /// </summary>
        private void CheckConnectionState( ChatConnection conn, bool updateAware )
        {
            if ( this.IsVisibleConnection(conn) )
            {
                if ( !this._relatedConnections.Contains( conn.ObjectGuid ) )
                {
                    this._relatedConnections.Add(conn.ObjectGuid, conn );
                    this.OnShowForConnection(conn);
                }
                else if ( updateAware )
                {
                    this.OnUpdateForConnection(conn);
                }
            }
            else
            {
                if ( this._relatedConnections.Contains( conn.ObjectGuid ) )
                {
                    this._relatedConnections.Remove( conn.ObjectGuid );
                    this.OnHideForConnection(conn);
                }
            }
        }

		protected internal virtual void OnAdded()
		{
			ArrayList list = new ArrayList();
			foreach( ChatConnection conn in this.Place.GetAllConnections() )
			{
				if( this.IsVisibleConnection( conn) )
				{
					list.Add( conn );
				}
			}

			// Visibility is evaluated for every place connection before any is registered or
			// shown.
			foreach( ChatConnection conn in list )
			{
				this._relatedConnections.Add( conn.ObjectGuid, conn );
				this.OnShowForConnection( conn );
			}
		}

		/// <summary>
		/// Unlike OnConnectionUpdated, this passes true, so every connection that stays visible
		/// receives ITEM_UPDATED.
		/// </summary>
		protected internal virtual void OnUpdated()
		{
			foreach( ChatConnection conn in this.Place.GetAllConnections() )
			{
				this.CheckConnectionState( conn, true );
			}
		}

		protected internal virtual void OnRemoved( string reason )
		{
			foreach( ChatConnection conn in this._relatedConnections.Values )
			{
				this.OnRemoveForConnection( conn, reason);
			}
			// Each related connection gets its remove message before the table is emptied, so
			// later connection events find nothing for this item.
			this._relatedConnections.Clear();
		}

        // for guide the subclass
        protected virtual bool GetItemInfo(ChatConnection conn, string formsg, out string type, out string[] args)
        {
            // The default reports no info, and RenderItemInfo then sends nothing.
            args = null;
            type = null;
            return false;
        }

        /// <summary>
        /// If GetItemInfo returns false, nothing is pushed. Otherwise the message args are the
        /// type, this item's guid and then the subclass args. For example, type "X" with args
        /// {"a","b"} becomes {"X", guid, "a", "b"}, and null args become {"X", guid}.
        /// </summary>
        protected virtual void RenderItemInfo(ChatConnection conn, string msgid)
        {
            string type;
            string[] args;
			NameValueCollection infoprops = this.infoProps;

            bool isvalid = GetItemInfo(conn, msgid, out type, out args);
            if (!isvalid)
            {
                return;
            }

            string[] newargs;

            if (args == null)
            {
                newargs = new string[2] { type, this.ObjectGuid.ToString() };
            }
            else
            {
                newargs = new string[2 + args.Length ];
                args.CopyTo(newargs, 2);
                newargs[0] = type;
                newargs[1] = this.ObjectGuid.ToString();
            }

			this.Place.Manager.PushSTCMessage( conn, msgid, infoprops, newargs );
        }

		protected virtual void OnShowForConnection( ChatConnection conn )
        {
            RenderItemInfo(conn, "ITEM_ADDED");
        }

		protected virtual void OnHideForConnection( ChatConnection conn )
        {
            RenderItemInfo(conn, "ITEM_REMOVED");
        }

		protected virtual void OnUpdateForConnection( ChatConnection conn )
        {
            RenderItemInfo(conn, "ITEM_UPDATED");
        }

		protected virtual void OnRemoveForConnection( ChatConnection conn, string reason )
		{
			RenderItemInfo(conn, "ITEM_REMOVED");
		}

		protected internal virtual void Maintain()
		{
		}

        public virtual void Dump(XmlWriter writer)
        {
        }

        public override string ToString()
        {
            string str = this.GetType().Name + ":" + ObjectGuid;
            string type;
            string[] args;
            // GetItemInfo is called here with a null connection, so overrides reached through
            // ToString must not depend on conn.
            bool isValid = GetItemInfo(null, "ToString", out type, out args);
            if ( isValid )
            {
                str += ":" + ChatUtility.JoinToMsg(type, infoProps, args);
            }
            return str;
        }
	}
}
