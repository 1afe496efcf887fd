using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;

namespace ZalroRio
{
	/// <summary>
	/// Cluster (NLB) mode. A web server whose configuration names the chat server's NLB handler
	/// ("ZalroRio.ClusterServerUrl") is a cluster client: its [ChatServerType] methods run on that
	/// server, which answers them through ChatNLBServiceHandler when "ZalroRio.ClusterServer" is
	/// "True". Requests and answers travel as binary-serialized object arrays.
	/// </summary>
	public class ClusterSupport
	{
		private static bool initialized;
		private static string serverUrl;
		private static bool isServer;

		public static void EnsureInitialized()
		{
			if (initialized)
			{
				return;
			}
			serverUrl = ConfigurationSettings.AppSettings["ZalroRio.ClusterServerUrl"];
			isServer = "True".Equals(ConfigurationSettings.AppSettings["ZalroRio.ClusterServer"]);
			initialized = true;
		}

		public static bool IsClusterClient
		{
			get
			{
				EnsureInitialized();
				return serverUrl != null && serverUrl != "";
			}
		}

		public static bool IsClusterServer
		{
			get
			{
				EnsureInitialized();
				return isServer;
			}
		}

		/// <summary>
		/// Runs the calling method on the cluster server with these arguments and returns its
		/// result; the server's error is thrown here. Out arguments come back in args.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static object ExecuteCurrentMethod(params object[] args)
		{
			MethodBase method = new StackFrame(1).GetMethod();
			ParameterInfo[] pis = method.GetParameters();
			string[] types = new string[pis.Length];
			for (int i = 0; i < pis.Length; i++)
			{
				types[i] = pis[i].ParameterType.AssemblyQualifiedName;
			}
			object[] request = new object[] { method.DeclaringType.AssemblyQualifiedName, method.Name, types, args };

			object[] answer = (object[])Deserialize(PostToServer(Serialize(request)));
			if (answer[1] != null)
			{
				throw new Exception((string)answer[1]);
			}
			if (answer[2] != null)
			{
				((object[])answer[2]).CopyTo(args, 0);
			}
			return answer[0];
		}

		private static byte[] PostToServer(byte[] data)
		{
			string boundary = "----ZalroRioNLB" + Guid.NewGuid().ToString("N");
			HttpWebRequest req = (HttpWebRequest)WebRequest.Create(serverUrl);
			req.Method = "POST";
			req.ContentType = "multipart/form-data; boundary=" + boundary;
			req.Headers["ZalroRio.NLB"] = "1";

			MemoryStream body = new MemoryStream();
			byte[] head = Encoding.ASCII.GetBytes("--" + boundary + "\r\nContent-Disposition: form-data; name=\"request\"; filename=\"request.bin\"\r\nContent-Type: application/octet-stream\r\n\r\n");
			byte[] tail = Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
			body.Write(head, 0, head.Length);
			body.Write(data, 0, data.Length);
			body.Write(tail, 0, tail.Length);
			req.ContentLength = body.Length;
			using (Stream s = req.GetRequestStream())
			{
				body.WriteTo(s);
			}

			using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
			using (Stream s = res.GetResponseStream())
			{
				MemoryStream ms = new MemoryStream();
				s.CopyTo(ms);
				return ms.ToArray();
			}
		}

		/// <summary>
		/// The server side: runs the requested [ChatServerType] method and returns its result, or
		/// the error's message, serialized, with the arguments as the method left them when it has
		/// out parameters.
		/// </summary>
		public static byte[] ProcessHttpRequest(Stream stream, string protocol)
		{
			object result = null;
			string error = null;
			object[] outargs = null;
			try
			{
				if (!IsClusterServer)
				{
					throw new Exception("This application is not a cluster server.");
				}
				object[] request = (object[])new BinaryFormatter().Deserialize(stream);
				Type type = Type.GetType((string)request[0], true);
				string[] typenames = (string[])request[2];
				Type[] types = new Type[typenames.Length];
				for (int i = 0; i < types.Length; i++)
				{
					types[i] = Type.GetType(typenames[i], true);
					if (types[i].IsByRef)
					{
						outargs = (object[])request[3];
					}
				}
				MethodInfo method = type.GetMethod((string)request[1], BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, types, null);
				ChatServerTypeAttribute.ValidateMethod(method);
				try
				{
					result = method.Invoke(null, (object[])request[3]);
				}
				catch (TargetInvocationException x)
				{
					throw x.InnerException;
				}
			}
			catch (Exception x)
			{
				error = x.Message;
			}
			return Serialize(new object[] { result, error, outargs });
		}

		/// <summary>
		/// ChatAjaxHandler's CONNECT, SYNCDATA and DISCONNECT, run on the chat server.
		/// </summary>
		[ChatServerType]
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static ChatResponse Client_Request(string method, string placename, ChatIdentity identity, ChatCookie cookie, string[] args, NameValueCollection nvc)
		{
			if (IsClusterClient)
			{
				return (ChatResponse)ExecuteCurrentMethod(method, placename, identity, cookie, args, nvc);
			}

			ChatPortal portal = ChatSystem.Instance.GetCurrentPortal();
			lock (portal)
			{
				ChatPlace place = portal.GetPlace(placename);
				if (place == null)
				{
					ChatResponse res = new ChatResponse();
					res.Cookie = cookie;
					res.ReturnCode = "NOPLACE";
					return res;
				}
				if (method == "SYNCDATA")
				{
					return place.Manager.EndSyncData(place.Manager.BeginSyncData(identity, cookie, args, nvc, null, null));
				}
				if (method == "CONNECT")
				{
					return place.Manager.Connect(identity, cookie, nvc);
				}
				if (method == "DISCONNECT")
				{
					return place.Manager.Disconnect(identity, cookie);
				}
				throw new Exception("INVALID METHOD:" + method);
			}
		}

		private static byte[] Serialize(object obj)
		{
			MemoryStream ms = new MemoryStream();
			new BinaryFormatter().Serialize(ms, obj);
			return ms.ToArray();
		}

		private static object Deserialize(byte[] data)
		{
			return new BinaryFormatter().Deserialize(new MemoryStream(data));
		}
	}
}
