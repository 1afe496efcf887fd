/*
 * A chat item that is shown only to connections the place counts as moderators. Its item info
 * lists the user's guid, unique id and display name, then MsgId and Args. Nvc reads and writes the
 * base info properties.
 */
using System.Xml;
using System.Collections;
using System.Collections.Specialized;

namespace ZalroRio
{
	public class ChatModerateItem : ChatPlaceItem
	{
		public ChatPlaceUser User;

		public string MsgId;
		public string[] Args;

		public NameValueCollection Nvc
		{
			get
			{
				return base.infoProps;
			}
			set
			{
				base.infoProps = value;
			}
		}

		public ChatModerateItem( ChatPlace place ) : base( place )
		{
		}

		public override bool IsVisibleConnection(ChatConnection conn)
		{
			return Place.IsModerator( conn.Identity );
		}

		protected override bool GetItemInfo (ChatConnection conn, string formsg, out string type, out string[] args)
		{
            type = "MODERATORITEM";
            ArrayList list = new ArrayList();
            list.Add(this.User.ObjectGuid.ToString());
            list.Add(this.User.Identity.UniqueId);
            list.Add(this.User.DisplayName);
            list.Add(this.MsgId);
            list.AddRange(this.Args);
            // The base RenderItemInfo puts the type and this item's guid first, so clients get:
            // MODERATORITEM, item guid, user guid, unique id, name, MsgId, then each Args entry.
            args = (string[])list.ToArray(typeof(string));
            return true;
		}

	}
}
