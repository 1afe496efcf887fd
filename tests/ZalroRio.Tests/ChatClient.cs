using System;
using System.Collections;
using System.Collections.Specialized;
using ZalroRio;

/// <summary>
/// One user of a place, driven as ChatAjaxHandler drives the manager (CONNECT, SYNCDATA,
/// DISCONNECT under the portal lock), in-process.
/// </summary>
class ChatClient
{
	public ChatPortal Portal = InProcess.Portal;
	public readonly ChatIdentity Identity;
	public ChatCookie Cookie = new ChatCookie();
	public ChatPlace Place;
	public ChatResponse Response;

	public ChatClient(string name, bool isAnonymous = false, string ip = "127.0.0.1")
	{
		Identity = new AppChatIdentity(name, isAnonymous, isAnonymous ? "Guest:" + Guid.NewGuid().ToString("N") : name, ip);
	}

	public ChatClient(ChatIdentity identity)
	{
		Identity = identity;
	}

	public string Connect(string placename, NameValueCollection nvc = null)
	{
		lock (Portal)
		{
			Place = Portal.GetPlace(placename);
			Response = Place.Manager.Connect(Identity, Cookie, nvc);
			Cookie = Response.Cookie;
			return Response.ReturnCode;
		}
	}

	/// <summary>
	/// Hands in client messages (ChatUtility.JoinToMsg form) and returns what the server pushed.
	/// </summary>
	public ArrayList Sync(params string[] ctsmessages)
	{
		NameValueCollection nvc = new NameValueCollection();
		nvc["HASMESSAGE"] = "1";
		lock (Portal)
		{
			Response = Place.Manager.EndSyncData(Place.Manager.BeginSyncData(Identity, Cookie, ctsmessages, nvc, null, null));
			Cookie = Response.Cookie;
			return Response.Messages == null ? new ArrayList() : Response.Messages;
		}
	}

	public string Disconnect()
	{
		lock (Portal)
		{
			return Place.Manager.Disconnect(Identity, Cookie).ReturnCode;
		}
	}

	public static string Msg(string msgid, params string[] args)
	{
		return ChatUtility.JoinToMsg(msgid, null, args);
	}

	/// <summary>
	/// The arguments of each pushed message with this id.
	/// </summary>
	public static ArrayList Find(ArrayList messages, string msgid)
	{
		ArrayList found = new ArrayList();
		foreach (string m in messages)
		{
			string id;
			NameValueCollection nvc;
			string[] args;
			ChatUtility.SplitMsg(m, out id, out nvc, out args);
			if (id == msgid)
			{
				found.Add(args);
			}
		}
		return found;
	}
}
