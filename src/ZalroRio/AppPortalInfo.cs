/*
 * Holds a named portal's properties as one string and converts it with ChatUtility.GetProperties
 * into a name/value collection for reading and editing single values. The Properties getter
 * converts the collection back only after an edit. The class is marked serializable.
 */
using System;
using System.Collections.Specialized;

namespace ZalroRio
{
	[Serializable]
	public class AppPortalInfo : IChatPortalInfo
	{
		private string _name;
		private string _properties;

		/// <summary>
		/// Built lazily from _properties by the first GetProperty, SetProperty or LoadProperties
		/// call; null means the string is the only current form.
		/// </summary>
		private NameValueCollection _propnvc = null;
		private bool _propchanged = false;

		public AppPortalInfo(string name)
		{
			_name = name;
		}

		public string PortalName
		{
			get {return _name;}
		}

		public string Properties
		{
			get 
			{
				// An empty collection is stored as null, so removing the last value with
				// SetProperty(name, null) makes Properties return null.
				if (_propchanged)
				{
					if (_propnvc.Count == 0)
						_properties = null;
					else
						_properties = ChatUtility.GetProperties(_propnvc);

					_propchanged = false;
				}

				return _properties;
			}
			set
			{
				_properties = value;
				// Dropping the collection discards any edits not yet read back through the getter.
				_propnvc = null;
				_propchanged = false;
			}
		}
		
		public string GetProperty(string name)
		{
			if (_propnvc == null)
			{
				if (_properties == null || _properties.Length == 0)
					return null;

				_propnvc = ChatUtility.GetProperties(_properties);
			}

			return _propnvc[name];
		}

		public void SetProperty(string name, string value)
		{
			if (_propnvc == null)
			{
				if (_properties == null || _properties.Length == 0)
					_propnvc = new NameValueCollection();
				else
					_propnvc = ChatUtility.GetProperties(_properties);
			}

			if (_propnvc[name] == value)
				return;

			if (value == null)
				_propnvc.Remove(name);
			else
				_propnvc[name] = value;

			_propchanged = true;
		}


		public System.Collections.Hashtable LoadProperties()
		{
			if (_propnvc == null)
			{
				if (_properties == null || _properties.Length == 0)
					_propnvc = new NameValueCollection();
				else
					_propnvc = ChatUtility.GetProperties(_properties);
			}

			// The Hashtable is a separate copy, so editing it changes nothing here.
			System.Collections.Hashtable ht = new System.Collections.Hashtable();
			foreach (string name in _propnvc.Keys)
			{
				ht[name] = _propnvc[name];
			}
			return ht;
		}


	}


}
