/*
 * A private channel admits only identities on its member list and throws "INVALIDIDENTITY" for any
 * other. An invite item is seen only by the connections of invited identities, and it reports its
 * sender and, once the channel exists, the channel's name. The first accept creates the channel,
 * named from the invite's guid, adds it to the portal and makes the sender a member. Every
 * accepter is added as a member too, and the accepter's and sender's connections are told the
 * channel. Each accept or reject drops that invitee, and the item is removed once no invitee other
 * than possibly the sender remains.
 */
using System;
using System.Collections;

namespace ZalroRio
{
	/// <summary>
	/// A channel that only the users who accepted an invitation into it may join.
	/// </summary>
	public class ChatPrivateChannel : ChatChannel
	{
		private ArrayList _members = new ArrayList();

		public ChatPrivateChannel(ChatPortal portal, string name) : base(portal, name)
		{
		}

		public override string Location
		{
			get { return "Private"; }
		}

		public override string PlaceTitle
		{
			get { return "Private"; }
		}

		public void AddMember(ChatIdentity identity)
		{
			// Adding the same identity twice leaves one entry.
			if (!_members.Contains(identity))
			{
				_members.Add(identity);
			}
		}

		protected internal override void ValidateIdentity(ChatIdentity identity)
		{
			if (!_members.Contains(identity))
			{
				throw new Exception("INVALIDIDENTITY");
			}
		}
	}

	/// <summary>
	/// An invitation into a private channel, shown to its invitees; accepting it brings them into
	/// one private channel, created on the first accept.
	/// </summary>
	public class ChatPrivateInvite : ChatPlaceItem
	{
		private ChatIdentity _sender;
		private ArrayList _invites = new ArrayList();
		private ChatPrivateChannel _channel;

		public ChatPrivateInvite(ChatPlace place, ChatIdentity sender) : base(place)
		{
			_sender = sender;
		}

		public ChatIdentity Sender
		{
			get { return _sender; }
		}

		public int InviteCount
		{
			get { return _invites.Count; }
		}

		public void AddInvite(ChatIdentity identity)
		{
			if (!_invites.Contains(identity))
			{
				_invites.Add(identity);
			}
		}

		public void SetPrivateChannel(ChatPrivateChannel channel)
		{
			_channel = channel;
		}

		public override bool IsVisibleConnection(ChatConnection conn)
		{
			// The sender sees the item only if the sender is also on the invite list.
			return _invites.Contains(conn.Identity);
		}

		protected override bool GetItemInfo(ChatConnection conn, string formsg, out string type, out string[] args)
		{
			type = "PRIVATEINVITE";
			args = new string[]{ _sender.UniqueId, _sender.DisplayName, _channel == null ? null : _channel.PlaceName };
			return true;
		}

		public void OnAccept(ChatIdentity identity)
		{
			// An identity that is not on the list, including one that already accepted or
			// rejected, changes nothing.
			if (!_invites.Contains(identity))
			{
				return;
			}
			if (_channel == null)
			{
				_channel = new ChatPrivateChannel(Portal, "Private-" + (string)ObjectGuid);
				_channel.Init();
				Portal.AddPlace(_channel);
				_channel.AddMember(_sender);
			}
			_channel.AddMember(identity);
			foreach (ChatConnection conn in GetRelativeConnections())
			{
				// Other invitees are not told, because only the accepter and the sender receive
				// the channel name here.
				if (conn.Identity == identity || conn.Identity == _sender)
				{
					Place.Manager.PushSTCMessage(conn, "PRIVATE_CHANNEL", null, _channel.PlaceName, (string)ObjectGuid);
				}
			}
			RemoveInvite(identity, "ACCEPTED");
		}

		public void OnReject(ChatIdentity identity)
		{
			RemoveInvite(identity, "REJECTED");
		}

		private void RemoveInvite(ChatIdentity identity, string reason)
		{
			_invites.Remove(identity);
			// With invitees sender and A, A's accept leaves only the sender, so the item is
			// removed; with A and B, B stays and the item is updated.
			if (_invites.Count == 0 || (_invites.Count == 1 && _invites.Contains(_sender)))
			{
				Place.Manager.RemovePlaceItem(this, reason);
			}
			else
			{
				Place.Manager.UpdatePlaceItem(this);
			}
		}
	}
}
