/*
 * Holds one user's chat profile: plain fields for names, description, contacts, ignores and a
 * stored flag, plus three property strings for server, public and private use. All three strings
 * follow the same scheme. Their Get and Set methods parse the string into a name/value collection
 * on first use through ChatUtility.GetProperties, and edits mark that collection changed. The
 * matching Properties getter converts it back to a string only after a change. Assigning through a
 * Properties setter replaces the string and drops its cached collection. The class is marked
 * serializable.
 */
using System;
using System.Collections.Specialized;
using System.Web.SessionState;

namespace ZalroRio
{
	#region User Info

	[Serializable]
	public class AppUserInfo : IChatUserInfo
	{
		
		public AppUserInfo(string userid)
		{
			_userid = userid;
		}


		/// <summary>
		/// These serialized property strings may be null, both when never set and after their
		/// collection has been emptied.
		/// </summary>
		private string _server = null;
		private string _public = null;
		private string _private = null;
		private string _contacts = null;
		private string _ignores = null;

		private string _username = null;
		private string _dispname = null;
		private string _desc = null;

		private string _userid = null;
		/// <summary>
		/// This flag is only stored and returned here; nothing in this class sets it.
		/// </summary>
		private bool _stored = false;
		
		/// <summary>
		/// These caches of the three strings stay null until a Get or Set call needs one; each
		/// changed flag says its cache holds edits the string lacks.
		/// </summary>
		private NameValueCollection _servernvc = null;
		private NameValueCollection _publicnvc = null;
		private NameValueCollection _privatenvc = null;
		private bool _serverchanged = false;
		private bool _publicchanged = false;
		private bool _privatechanged = false;

		public bool IsStored
		{
			get
			{
				return _stored;
			}
			set
			{
				_stored = value;
			}
		}

		public string UserId
		{
			get
			{
				return _userid;
			}
		}

		public string BuildinIgnores
		{
			get
			{
				return _ignores;
			}
			set
			{
				_ignores = value;
			}
		}

		public string BuildinContacts
		{
			get
			{
				return _contacts;
			}
			set
			{
				_contacts = value;
			}
		}

		public string UserName
		{
			get
			{
				return _username;
			}
			set
			{
				_username = value;
			}
		}

		public string DisplayName
		{
			get
			{
				return _dispname;
			}
			set
			{
				_dispname = value;
			}
		}

		public string Description
		{
			get
			{
				return _desc;
			}
			set
			{
				_desc = value;
			}
		}

		public string ServerProperties
		{
			get 
			{
				if (_serverchanged)
				{
					// A count of 0 yields null, not an empty string, so callers must test for
					// null.
					if (_servernvc.Count == 0)
						_server = null;
					else
						_server = ChatUtility.GetProperties(_servernvc);

					_serverchanged = false;
				}

				return _server;
			}
			set
			{
				_server = value;
				// Clearing the cache and flag loses pending SetServerProperty edits, since the
				// getter will no longer rebuild the string from them.
				_servernvc = null;
				_serverchanged = false;
			}
		}
		
		public string GetServerProperty(string name)
		{
			if (_servernvc == null)
			{
				// A null or empty string answers null without creating a collection, so reads
				// alone never set up the cache.
				if (_server == null || _server.Length == 0)
					return null;

				_servernvc = ChatUtility.GetProperties(_server);
			}

			return _servernvc[name];
		}

		public void SetServerProperty(string name, string value)
		{
			if (_servernvc == null)
			{
				if (_server == null || _server.Length == 0)
					_servernvc = new NameValueCollection();
				else
					_servernvc = ChatUtility.GetProperties(_server);
			}

			// An equal value returns early without marking a change; this covers setting null for
			// a name that is absent.
			if (_servernvc[name] == value)
				return;

			// Null removes the name; any other value replaces, through the indexer, whatever the
			// name held.
			if (value == null)
				_servernvc.Remove(name);
			else
				_servernvc[name] = value;

			_serverchanged = true;
		}

		public string PublicProperties
		{
			get 
			{
				if (_publicchanged)
				{
					if (_publicnvc.Count == 0)
						_public = null;
					else
						_public = ChatUtility.GetProperties(_publicnvc);

					_publicchanged = false;
				}

				return _public;
			}
			set
			{
				_public = value;
				_publicnvc = null;
				_publicchanged = false;
			}
		}
		
		public string GetPublicProperty(string name)
		{
			if (_publicnvc == null)
			{
				if (_public == null || _public.Length == 0)
					return null;

				_publicnvc = ChatUtility.GetProperties(_public);
			}

			return _publicnvc[name];
		}

		public void SetPublicProperty(string name, string value)
		{
			if (_publicnvc == null)
			{
				if (_public == null || _public.Length == 0)
					_publicnvc = new NameValueCollection();
				else
					_publicnvc = ChatUtility.GetProperties(_public);
			}

			if (_publicnvc[name] == value)
				return;

			if (value == null)
				_publicnvc.Remove(name);
			else
				_publicnvc[name] = value;

			_publicchanged = true;
		}

		public string PrivateProperties
		{
			get
			{
				if (_privatechanged)
				{
					if (_privatenvc.Count == 0)
						_private = null;
					else
						_private = ChatUtility.GetProperties(_privatenvc);
					// As with the server and public strings, the flag is cleared only after the
					// string has been rebuilt.
					_privatechanged = false;
				}

				return _private;
			}
			set
			{
				_private = value;
				_privatenvc = null;
				_privatechanged = false;
			}
		}
		
		public string GetPrivateProperty(string name)
		{
			if (_privatenvc == null)
			{
				if (_private == null || _private.Length == 0)
					return null;

				_privatenvc = ChatUtility.GetProperties(_private);
			}

			return _privatenvc[name];
		}

		public void SetPrivateProperty(string name, string value)
		{
			if (_privatenvc == null)
			{
				if (_private == null || _private.Length == 0)
					_privatenvc = new NameValueCollection();
				else
					_privatenvc = ChatUtility.GetProperties(_private);
			}

			if (_privatenvc[name] == value)
				return;

			if (value == null)
				_privatenvc.Remove(name);
			else
				_privatenvc[name] = value;

			_privatechanged = true;
		}

	}
	#endregion
}
