/*
 * Defines the abstract identity, compared without regard to case on UniqueId, and a general
 * implementation that rejects empty names and ids. Also defines ChatGuid, a string id compared
 * exactly. ChatIdentity's equality and hashing agree, so identities built on separate requests
 * find each other in hash tables.
 */
using System;

namespace ZalroRio
{
	/// <summary>
	/// Who a connection belongs to. Handlers build a new identity on every request, so two
	/// identities are equal when their UniqueId is, ignoring case.
	/// </summary>
	[Serializable]
	public abstract class ChatIdentity
	{
		public abstract string DisplayName { get; }
		public abstract bool IsAnonymous { get; }
		public abstract string UniqueId { get; }
		public abstract string IPAddress { get; }

		public static bool operator ==(ChatIdentity a, ChatIdentity b)
		{
			// Casting to object compares references without re-entering this operator: two nulls
			// are equal, and one null equals nothing else.
			if ((object)a == null || (object)b == null)
				return (object)a == (object)b;
			return string.Equals(a.UniqueId, b.UniqueId, StringComparison.OrdinalIgnoreCase);
		}

		public static bool operator !=(ChatIdentity a, ChatIdentity b)
		{
			return !(a == b);
		}

		public override bool Equals(object obj)
		{
			return this == (obj as ChatIdentity);
		}

		public override int GetHashCode()
		{
			// Hashes with the same case-ignoring comparer as ==, so "Bob" and "BOB" get the same
			// hash.
			return UniqueId == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(UniqueId);
		}
	}

	[Serializable]
	public class GeneralChatIdentity : ChatIdentity
	{
		string _name;
		bool _isanony;
		string _uniqueid;
		string _ipaddress;

		public GeneralChatIdentity(string name, bool isanonymous, string uniqueid, string ipaddress)
		{
			// Empty strings are refused just like null, both with ArgumentNullException.
			if (name == null || name.Length == 0)
				throw new ArgumentNullException("name");
			if (uniqueid == null || uniqueid.Length == 0)
				throw new ArgumentNullException("uniqueid");

			_name = name;
			_isanony = isanonymous;
			_uniqueid = uniqueid;
			// A null address becomes an empty string, so IPAddress never returns null.
			_ipaddress = ipaddress == null ? "" : ipaddress;
		}

		public override string DisplayName
		{
			get { return _name; }
		}

		public override bool IsAnonymous
		{
			get { return _isanony; }
		}

		public override string UniqueId
		{
			get { return _uniqueid; }
		}

		public override string IPAddress
		{
			get { return _ipaddress; }
		}
	}

	/// <summary>
	/// Id of a portal object; the client gets it as text and sends it back.
	/// </summary>
	[Serializable]
	public sealed class ChatGuid
	{
		string _value;

		public ChatGuid() : this(Guid.NewGuid().ToString())
		{
		}

		public ChatGuid(string value)
		{
			if (value == null)
				throw new ArgumentNullException("value");
			_value = value;
		}

		public static explicit operator string(ChatGuid guid)
		{
			// A null ChatGuid converts to a null string instead of throwing.
			return guid == null ? null : guid._value;
		}

		public override string ToString()
		{
			return _value;
		}

		public override bool Equals(object obj)
		{
			ChatGuid other = obj as ChatGuid;
			// Unlike ChatIdentity, ids compare with exact ordinal string equality, so case
			// matters.
			return other != null && other._value == _value;
		}

		public override int GetHashCode()
		{
			return _value.GetHashCode();
		}
	}
}
