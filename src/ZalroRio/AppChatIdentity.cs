/*
 * Serializable identity for the application that adds nothing to its GeneralChatIdentity base.
 */
using System;

namespace ZalroRio
{
	[Serializable]
	public class AppChatIdentity : GeneralChatIdentity
	{
		public AppChatIdentity(string name, bool isanonymous, string uniqueid, string ipaddress)
			: base(name, isanonymous, uniqueid, ipaddress)
		{
		}
	}
}
