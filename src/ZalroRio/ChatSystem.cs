/*
 * Runs a chat server from one installed subclass instance that Start sets and Stop disposes. Start
 * calls DoStart, which queues a thread-pool scheduler that every 10 ms maintains each loaded
 * portal and hands queued async requests back to the pool. Portals are created by the subclass on
 * first request and kept in a table guarded by its own lock. RecordCall counts calls per second,
 * and that count sets how many requests TryEnqueue and DispatchQueue hold back. The class also
 * resolves the data directory, loads localized strings from XML files and routes mail to the
 * subclass.
 */
namespace ZalroRio
{
	using System;
	using System.IO;
	using System.Xml;
	using System.Data;
	using System.Web;
	using System.Web.Mail;
	using System.Configuration;
	using System.Collections;
	using System.Runtime.CompilerServices;
	using System.Threading;
	using System.Diagnostics;

	public abstract class ChatSystem: IDisposable
	{
		static string physicalDataDirectory;
		/// <summary>
		/// 存储文件物理目录
		/// </summary>
		public static string PhysicalDataDirectory
		{
			get
			{
				return physicalDataDirectory;
			}
			set
			{
				physicalDataDirectory = value;
			}
		}
		/// <summary>
		/// 返回相对于数据目录的物理路径。
		/// </summary>
		/// <param name="subpath">子路径</param>
		/// <returns></returns>
		public static string CombineApplicationPath(string subpath)
		{
			if(subpath == null)
			{
				throw new ArgumentNullException("subpath");
			}
			// The directory is resolved once and cached; assigning PhysicalDataDirectory
			// beforehand skips the configuration lookup entirely.
			if(physicalDataDirectory == null)
			{
				string dir = ConfigurationSettings.AppSettings["ZalroRio.DataDirectory"];
				if(dir == null || dir=="")
				{
					dir = "~/LorriVex_Client/ZalroRio/";
				}
				// For example, a configured "/Chat/" becomes "Chat" after these trims.
				if(dir.StartsWith("/"))
				{
					dir = dir.Remove(0,1);
				}
				if(dir.StartsWith("~/"))
				{
					dir = dir.Remove(0,2);
				}
				if(dir.EndsWith("/"))
				{
					dir = dir.Substring(0,dir.Length-1);
				}
				string baseDir;
				try
				{
					// If reading ApplicationBase throws, the ASP.NET application path is used
					// instead.
					baseDir = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
				}
				catch
				{
					baseDir = HttpRuntime.AppDomainAppPath;
				}
				// The default "~/LorriVex_Client/ZalroRio/" becomes "LorriVex_Client/ZalroRio" and
				// is combined with the application base. A leading "/" is removed before "~/" is
				// checked.
				physicalDataDirectory = Path.Combine(baseDir,dir);
			}
			// An empty subpath returns the data directory itself rather than combining it with "".
			if(subpath == "")
			{
				return physicalDataDirectory;
			}
			else
			{
				return Path.Combine(physicalDataDirectory,subpath);
			}
		}
		static ChatSystem instance;
		/// <summary>
		/// 当前系统
		/// </summary>
		public static ChatSystem Instance
		{
			get
			{
				// Throws until Start has succeeded; check HasStarted to test without catching.
				ChatSystem ret = instance;
				if(ret == null)
				{
					throw new Exception("ChatSystem not installed");
				}
				return ret;
			}
		}
		/// <summary>
		/// 是否已启动实例。
		/// </summary>
		public static bool HasStarted
		{
			get
			{
				return instance != null;
			}
		}
		/// <summary>
		/// 启动系统
		/// </summary>
		/// <param name="sys">系统实例</param>
		public static void Start(ChatSystem sys)
		{
			if(sys == null)
			{
				throw new ArgumentNullException("sys");
			}
			if(instance != null)
			{
				throw new Exception("ChatSystem already started");
			}
			// The instance is set before DoStart so code run by DoStart can reach Instance; if
			// DoStart throws, it is cleared and disposed so Start can be called again.
			instance = sys;
			try
			{
				sys.DoStart();
			}
			catch
			{
				instance = null;
				sys.Dispose();
				throw;
			}
		}

		static void OnUnhandledException(object sender,UnhandledExceptionEventArgs e)
		{
			// Only exceptions are logged, wrapped with a "Crit Error!" prefix, and only while an
			// instance is installed.
			if(instance != null)
			{
				Exception error = e.ExceptionObject as Exception;
				if(error != null)
				{
					instance.LogException(new ApplicationException("Crit Error! " + error.Message , error));
				}
			}
		}
		/// <summary>
		/// 停止系统运行
		/// </summary>
		public static void Stop()
		{
			if(instance == null)
			{
				throw new Exception("ChatSystem is not started");
			}
			// Dispose sets the disposing flag that ends the scheduler loop, then the slot is freed
			// for another Start.
			instance.Dispose();
			instance = null;
		}
		Hashtable portals = new Hashtable();
		/// <summary>
		/// 获取当前聊天门户
		/// </summary>
		/// <returns></returns>
		public ChatPortal GetCurrentPortal()
		{
			// Portals exist only in the process that serves chat, so a cluster client cannot
			// obtain one here.
			if(ClusterSupport.IsClusterClient)
			{
				throw new Exception("Unable to get portal instance because current application is not zalrorio server.");
			}
			string name = this.GetCurrentPortalName();
			if(name == null)
			{
				throw new Exception("Unable o get current chat portal name");
			}
			return GetOrCreatePortal(name);
		}
		/// <summary>
		/// 获取请求的Portal实例。
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public ChatPortal GetOrCreatePortal(string name)
		{
			if(name == null)
			{
				throw new ArgumentNullException("null");
			}
			ChatPortal ret;
			Hashtable dict = portals;
			// Creation and Load both run inside the lock, so concurrent first requests for a name
			// yield one portal. If Load throws, nothing is stored and the next call tries again.
			Monitor.Enter(dict);
			try
			{
				ret = (ChatPortal) portals[name];
				if(ret == null)
				{
					ret = CreatePortalInstance(name);
					ret.Load();
					portals[name] = ret;
				}
			}
			finally
			{
				Monitor.Exit(dict);
			}
			return ret;
		}
		/// <summary>
		/// 获取当前已载入的实例。
		/// </summary>
		/// <returns></returns>
		public ChatPortal [] GetStartedPortals()
		{
			ChatPortal[] ret;
			Hashtable dict = portals;
			Monitor.Enter(dict);
			try
			{
				// Returns a snapshot copy so callers can iterate and lock individual portals
				// without holding the table lock.
				ret = new ChatPortal[portals.Count];
				portals.Values.CopyTo(ret,0);
			}
			finally
			{
				Monitor.Exit(dict);
			}
			return ret;
		}
		DateTime startTime = DateTime.Now;
		/// <summary>
		/// 默认使用ThreadPool调度线程，取回调队列并调度回调。
		/// </summary>
		protected virtual void DoStart()
		{
			try
			{
				// A failure to subscribe is ignored and the scheduler still starts.
				this.HookUnhandledException();
			}
			catch(Exception)
			{
			}
			ThreadPool.QueueUserWorkItem(new WaitCallback(this.RunScheduler),null);
		}
		/// <summary>
		/// Kept as a separate non-inlined method so that any exception from subscribing surfaces at
		/// its call inside DoStart's try.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		void HookUnhandledException()
		{
			AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(OnUnhandledException);
		}
		void RunScheduler(object state)
		{
			if(this.disposing || this.disposed)
			{
				return;
			}
			try
			{
				// Each pass sleeps 10 ms, maintains portals, then dispatches queued requests.
				while(!this.disposing && !this.disposed)
				{
					Thread.Sleep(10);
					this.Maintain();
					DispatchQueue();
				}
			}
			catch(ThreadAbortException)
			{
			}
			catch(Exception error)
			{
				// After an error is logged, the method re-queues itself below, which restarts the
				// loop; once disposing is set, that re-queued call returns at the top.
				try
				{
					LogException(error);
				}
				catch
				{
				}
			}
			ThreadPool.QueueUserWorkItem(new WaitCallback(this.RunScheduler),null);
		}
		void IDisposable.Dispose()
		{
			Dispose();
		}

		/// <summary>
		/// 由继承者实现，以创建Portal实例
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		protected abstract ChatPortal CreatePortalInstance(string name);
		/// <summary>
		/// 提供转储支持
		/// </summary>
		/// <param name="writer"></param>
		public void Dump(XmlWriter writer)
		{
			writer.WriteAttributeString("connections",connectionCount.ToString());
			ArrayList queue = pendingRequests;
			Monitor.Enter(queue);
			try
			{
				writer.WriteAttributeString("queue",pendingRequests.Count.ToString());
			}
			finally
			{
				Monitor.Exit(queue);
			}
			writer.WriteAttributeString("_sysstart",startTime.ToString("yyyy-MM-dd HH:mm:ss"));
			writer.WriteAttributeString("_syscount",callCount.ToString());
			writer.WriteAttributeString("_asynctime",asyncCount.ToString());
			TimeSpan sysspan = DateTime.Now - startTime;
			// Average calls per second since the system object was created.
			int avgsps = (int) (callCount / sysspan.TotalSeconds);
			writer.WriteAttributeString("_syssps",avgsps.ToString());
			TimeSpan qspan = DateTime.Now - limitStart;
			// The current-rate figures are written only after more than one second of the present
			// counting window has passed.
			if(qspan.TotalSeconds > 1)
			{
				double currentsps = syncCount / qspan.TotalSeconds;
				writer.WriteAttributeString("_currentsps",currentsps.ToString("###,##0"));
				writer.WriteAttributeString("_limitspan",qspan.TotalSeconds.ToString("###,##0"));
				writer.WriteAttributeString("_synccount",syncCount.ToString());
				writer.WriteAttributeString("_lastcalccount",this.lastCalcCount.ToString());
			}
		}

		int asyncCount = 0;
		int callCount = 0;
		DateTime limitStart = DateTime.Now;
		int syncCount = 0;
		int lastCalcCount = 0;


		int ResetRateLimit()
		{
			// Once a second has passed, the syncs counted in it become the number of requests to
			// hold in the queue, and a new second is counted.
			if((DateTime.Now - limitStart).TotalSeconds >= 1)
			{
				limitStart = DateTime.Now;
				lastCalcCount = syncCount;
				syncCount = 0;
			}
			return lastCalcCount;
		}
		ArrayList pendingRequests = new ArrayList();
		internal void RecordCall()
		{
			// callCount is the lifetime total; syncCount is the count in the current one-second
			// window that ResetRateLimit rolls over.
			callCount ++;
			syncCount ++;
		}
		internal bool TryEnqueue(PortalAsyncResult request)
		{
			// Returning false means the request was not queued: always in cluster-server mode, and
			// whenever the last full second recorded no calls.
			if(ClusterSupport.IsClusterServer)
			{
				return false;
			}
			ArrayList queue = pendingRequests;
			Monitor.Enter(queue);
			try
			{
				int queued = this.ResetRateLimit();
				if(queued > 0)
				{
					pendingRequests.Add(request);
					asyncCount ++;
					return true;
				}
			}
			finally
			{
				Monitor.Exit(queue);
			}
			return false;
		}
		int connectionCount = 0;
		/// <summary>
		/// 取得当前总连接数
		/// </summary>
		/// <returns></returns>
		public int GetSystemConnectionCount()
		{
			return connectionCount;
		}

		void DispatchQueue()
		{
			ArrayList queue = pendingRequests;
			Monitor.Enter(queue);
			try
			{
				// Requests are dispatched oldest first until only the last second's call count
				// remain. Example: 5 pending with lastCalcCount 3 sends the 2 oldest and keeps 3;
				// with lastCalcCount 0 all 5 are sent, and with 8 none are.
				int queued = ResetRateLimit();
				int total = pendingRequests.Count;
				if(queued > 0)
				{
					total -= queued;
				}
				if(total > 0)
				{
					for(int loop=0;loop<total;loop++)
					{
						PortalAsyncResult request = (PortalAsyncResult) pendingRequests[0];
						pendingRequests.RemoveAt(0);
						ThreadPool.QueueUserWorkItem(new WaitCallback(this.ExecuteRequest),request);
					}
				}
			}
			finally
			{
				Monitor.Exit(queue);
			}
		}
		void ExecuteRequest(object state)
		{
			PortalAsyncResult request = (PortalAsyncResult) state;
			try
			{
				// The request runs under the portal's lock, the same lock Maintain takes, so it
				// never overlaps maintenance of that portal. CompleteCallback runs before
				// MarkCompleted and Callback after it; any exception is logged rather than ending
				// the worker.
				ChatPortal portal = request.Portal;
				Monitor.Enter(portal);
				try
				{
					if(request.CompleteCallback != null)
					{
						request.CompleteCallback(request);
					}
					request.MarkCompleted();
					if(request.Callback != null)
					{
						request.Callback(request);
					}
				}
				finally
				{
					Monitor.Exit(portal);
				}
			}
			catch(Exception error)
			{
				LogException(error);
			}
		}
		/// <summary>
		/// 系统维护调度，会被主调度线程调用。
		/// </summary>
		protected virtual void Maintain()
		{
			// The whole pass runs inside the identity the subclass sets up, and LeaveIdentity
			// restores it even if the pass fails.
			object sid = this.EnterIdentity();
			try
			{
				// The total is summed locally and published once at the end, so readers of
				// GetSystemConnectionCount see whole totals; after a break it holds only the
				// portals counted so far.
				int connectionCount = 0;
				ChatPortal[] portals = GetStartedPortals();
				foreach(ChatPortal portal in portals)
				{
					// An error from one portal is logged and the remaining portals are still
					// maintained.
					try
					{
						Monitor.Enter(portal);
						try
						{
							// Dispose sets disposing before the portals are disposed under this
							// lock, so a pass under way maintains no portal after its Dispose.
							if(this.disposing)
							{
								break;
							}
							portal.Maintain();
							connectionCount += portal.GetConnectionCount();
						}
						finally
						{
							Monitor.Exit(portal);
						}
					}
					catch(Exception error)
					{
						this.LogException(error);
					}
				}
				this.connectionCount = connectionCount;
			}
			finally
			{
				this.LeaveIdentity(sid);
			}
		}
		/// <summary>
		/// 当请求会话更改时执行更改并返回之前的会话
		/// </summary>
		/// <returns></returns>
		protected virtual object EnterIdentity()
		{
			return null;
		}
		/// <summary>
		/// 恢复之前的会话状态
		/// </summary>
		/// <param name="state"></param>
		protected virtual void LeaveIdentity(object state)
		{
		}
		/// <summary>
		/// 获取当前Portal名称
		/// </summary>
		/// <returns></returns>
		public abstract string GetCurrentPortalName();

		Hashtable stringsCache = new Hashtable();
		DataTable stringsTable;

		/// <summary>
		/// 获取文化对应的字符串表
		/// </summary>
		/// <param name="culture"></param>
		/// <returns></returns>
		public Strings GetStrings(string culture)
		{
			DataTable strs = stringsTable;
			if(strs == null)
			{
				strs = new DataTable("strings");
				strs.Columns.Add("culture",typeof(string));
				strs.Columns.Add("name",typeof(string));
				strs.Columns.Add("value",typeof(string));
				string [] resourcefiles = Directory.GetFiles(CombineApplicationPath("Languages"),"*.xml");
				foreach(string p in resourcefiles)
				{
					string c = Path.GetFileNameWithoutExtension(p).ToLower();
					string lang = c == "en-us"?"":c;
					XmlDocument doc = new XmlDocument();
					// With no resolver, external references in the XML are not fetched.
					doc.XmlResolver = null;
					doc.Load(p);
					// Each child "resource" element adds one row: its name attribute and its inner
					// text.
					foreach(XmlElement resource in doc.DocumentElement.SelectNodes("resource"))
					{
						strs.Rows.Add(new object []{
							lang,
							resource.GetAttribute("name"),
							resource.InnerText,
						});
					}
				}
				strs.AcceptChanges();
				stringsTable = strs;
			}
			// A null or empty culture falls back to "en-us".
			if(culture == null || culture == "")
			{
				culture = "en-us";
			}
			// The cache key is the lowercased culture, while the container receives the culture as
			// passed.
			Strings ret = (Strings) stringsCache[culture.ToLower()];
			if(ret == null)
			{
				ret = new StringsContainer(culture,strs);
				lock(stringsCache)
				{
					stringsCache[culture.ToLower()] = ret;
				}
			}
			return ret;
		}
		/// <summary>
		/// 调试信息
		/// </summary>
		/// <param name="message"></param>
		/// <param name="category"></param>
		[Conditional("DEBUG")]
		public virtual void DebugMessage(string message,string category)
		{
		}
		/// <summary>
		/// 记录异常信息
		/// </summary>
		/// <param name="error"></param>
		public virtual void LogException(Exception error)
		{
		}
		/// <summary>
		/// 发送电子邮件
		/// </summary>
		/// <param name="title"></param>
		/// <param name="content"></param>
		public void SendMail(string title,string content)
		{
			// Sends to the address the subclass supplies as its default.
			SendMail(title,content,this.DefaultMailAddress);
		}
		/// <summary>
		/// 发送邮件到指定地址
		/// </summary>
		/// <param name="title"></param>
		/// <param name="content"></param>
		/// <param name="to"></param>
		public void SendMail(string title,string content,string to)
		{
			// Only recipient, subject and body are set; delivery is left to the subclass override.
			MailMessage msg = new MailMessage();
			msg.To = to;
			msg.Subject = title;
			msg.Body = content;
			this.SendMail(msg);
		}
		/// <summary>
		/// 获取默认邮件接收地址
		/// </summary>
		public abstract string DefaultMailAddress
		{
			get;
		}
		/// <summary>
		/// 由继承者实现，以发送电子邮件
		/// </summary>
		/// <param name="msg"></param>
		public abstract void SendMail(MailMessage msg);

		bool disposing = false;
		bool disposed = false;
		/// <summary>
		/// 销毁系统
		/// </summary>
		public virtual void Dispose()
		{
			// Setting disposing first stops the scheduler loop and makes a Maintain pass in
			// progress stop before the portals are disposed; disposed is set only after the table
			// is cleared.
			this.disposing = true;
			foreach(ChatPortal portal in GetStartedPortals())
			{
				portal.Dispose();
			}
			lock(portals)
			{
				portals.Clear();
			}
			this.disposed = true;
		}
		/// <summary>
		/// 获取当前使用会话
		/// </summary>
		/// <returns></returns>
		public abstract ChatIdentity GetCurrentIdentity();
	}
}
