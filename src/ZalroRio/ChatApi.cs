/*
 * A static facade over the current chat portal that covers configuration, lobbies, rules,
 * messages, messenger actions and support-agent availability. Each call starts with
 * ChatSystem.Instance.GetCurrentPortal(), except the culture and string helpers and NLBTestData.
 * Most methods first check ClusterSupport.IsClusterClient; when it is true, they pass their
 * arguments as an object array to ClusterSupport.ExecuteCurrentMethod and cast its result to their
 * own return type. Otherwise they do the work locally while holding a lock on the portal object.
 * That lock serializes these calls against one another, because ChatPortal does no locking of its
 * own.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Threading;

namespace ZalroRio
{
    /// <summary>
    /// Holds only static members. On the local path, every portal-touching method takes a lock on
    /// the same portal instance, so a caller that already holds that lock can call back into this
    /// class safely, since Monitor locks are re-entrant.
    /// </summary>
    [ChatServerType]
	public class ChatApi
	{
        /// <summary>
        /// NoInlining keeps this method as its own stack frame instead of being folded into the
        /// caller; each forwarding method here except the agent and department queries carries it.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]	 
        public static Hashtable LoadConfigs()
        {
            // On a cluster client nothing below runs; the portal is not touched here, and the
            // server's result is cast to Hashtable.
            if (ClusterSupport.IsClusterClient)
            {
                return (Hashtable)ClusterSupport.ExecuteCurrentMethod(new object[0]);
            }
            
            // Locking the portal object itself, not a private field, is what makes this call
            // exclusive with every other locked call in this class for the same portal.
            ChatPortal portal = ChatSystem.Instance.GetCurrentPortal();
            lock (portal)
            {
                return portal.LoadProperties();
            }
        }

        /// <summary>
        /// Reads one portal property by name, in the same way as GetCurrentPortalProperty.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public static String GetConfig(String name)
        {
            if (ClusterSupport.IsClusterClient)
            {
                return (String)ClusterSupport.ExecuteCurrentMethod(new object[] { name });
            }
            
            ChatPortal portal = ChatSystem.Instance.GetCurrentPortal();
            lock (portal)
            {
                return portal.GetProperty(name);
            }
        }

        /// <summary>
        /// Writes one portal property; ChatPortal.SetProperty updates the cached info and then
        /// persists it, both inside this lock.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public static void SetConfig(String name, String value)
        {
            if (ClusterSupport.IsClusterClient)
            {
                ClusterSupport.ExecuteCurrentMethod(new object[] { name, value });
                return;
            }
            
            ChatPortal portal = ChatSystem.Instance.GetCurrentPortal();
            lock (portal)
            {
                portal.SetProperty(name, value);
            }
        }

        /// <summary>
        /// Turns each lobby into a LobbyInfo filled with portal data; for example, 3 lobbies give 3
        /// infos in the same order, and no lobbies give an empty array.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public static LobbyInfo[] GetLobbyInfoArray()
        {
            if (ClusterSupport.IsClusterClient)
            {
                return (LobbyInfo[])ClusterSupport.ExecuteCurrentMethod(new object[0]);
            }
            
            ChatPortal portal = ChatSystem.Instance.GetCurrentPortal();
            IChatLobby[] lobbies;
            lock (portal)
            {
                // Only this fetch runs under the lock; the LobbyInfo construction and
                // LoadPortalData calls below run after it is released.
                lobbies = portal.DataManager.GetLobbies();
           }
        
            LobbyInfo[] infos = new LobbyInfo[lobbies.Length];
            for (int i = 0; i < lobbies.Length; i++)
            {
                infos[i] = new LobbyInfo(lobbies[i]);

                infos[i].LoadPortalData(portal);
            }
            return infos;
        }

        /// <summary>
        /// Returns the lobby array exactly as the data manager gives it, without wrapping it.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public static IChatLobby[] GetLobbyArray()
        {
            if (ClusterSupport.IsClusterClient)
            {
                return (IChatLobby[])ClusterSupport.ExecuteCurrentMethod(new object[0]);
            }
            
            ChatPortal portal = ChatSystem.Instance.GetCurrentPortal();
            lock (portal)
            {
                return portal.DataManager.GetLobbies();
            }
        }

        /// <summary>
        /// Returns null when the data manager has no user info for the id, instead of throwing;
        /// otherwise it returns that user's DisplayName.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public static String GetUserDisplayName(String userid)
        {
            if (ClusterSupport.IsClusterClient)
            {
                return (String)ClusterSupport.ExecuteCurrentMethod(new object[] { userid });
            }
            
            ChatPortal portal = ChatSystem.Instance.GetCurrentPortal();
            lock (portal)
            {
                IChatUserInfo info = portal.DataManager.GetUserInfo(userid);
                if (info == null)
                {
                    return null;
                }

                return info.DisplayName;
            }
        }

        /// <summary>
        /// Only creates an unsaved lobby object; to store it, a caller passes it to CreateLobby.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public static IChatLobby CreateLobbyInstance()
        {
            if (ClusterSupport.IsClusterClient)
            {
                return (IChatLobby)ClusterSupport.ExecuteCurrentMethod(new object[0]);
            }
            
            ChatPortal portal = ChatSystem.Instance.GetCurrentPortal();
            lock (portal)
            {
                return portal.DataManager.CreateLobbyInstance();
            }
        }

        /// <summary>
        /// Persists a lobby object, typically one built from CreateLobbyInstance.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        [Obsolete("This method is not compatible with NLB mode", false)]
		public static void CreateLobby(IChatLobby lobby)
		{
            if (ClusterSupport.IsClusterClient)
            {
                ClusterSupport.ExecuteCurrentMethod(new object[] { lobby });
                return;
            }
            
            ChatPortal portal = ChatSystem.Instance.GetCurrentPortal();
            lock (portal)
            {
                portal.DataManager.CreateLobby(lobby);
            }
        }
        
        /// <summary>
        /// Passes the given lobby object to the data manager's update unchanged.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        [Obsolete("This method is not compatible with NLB mode", false)]
		public static void UpdateLobby(IChatLobby lobby)
		{
            if (ClusterSupport.IsClusterClient)
            {
                ClusterSupport.ExecuteCurrentMethod(new object[] { lobby });
                return;
            }

            ChatPortal portal = ChatSystem.Instance.GetCurrentPortal();
            lock (portal)
            {
                portal.DataManager.UpdateLobby(lobby);
            }
		}

        /// <summary>
        /// Looks up a lobby by id; what happens on an unknown id depends on the data manager.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
		public static IChatLobby GetLobby(int lobbyid)
		{
            if (ClusterSupport.IsClusterClient)
            {
                return (IChatLobby)ClusterSupport.ExecuteCurrentMethod(new object[] { lobbyid });
            }

            ChatPortal portal = ChatSystem.Instance.GetCurrentPortal();
            lock (portal)
            {
                return portal.DataManager.GetLobby(lobbyid);
           }
		}

        /// <summary>
        /// The lookup and the delete happen under a single lock hold, so an id with no lobby is
        /// silently ignored.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
		public static void RemoveLobby(int lobbyid)
		{
            if (ClusterSupport.IsClusterClient)
            {
                ClusterSupport.ExecuteCurrentMethod(new object[] { lobbyid });
                return;
            }
            
            ChatPortal portal = ChatSystem.Instance.GetCurrentPortal();
            lock (portal)
            {
                IChatLobby lobby = portal.DataManager.GetLobby(lobbyid);
                if (lobby != null)
                {
                    portal.DataManager.DeleteLobby(lobby);
                }
            }
		}
        
        /// <summary>
        /// Category strings used in this class are "BadWord" and "IPRule"; any other value is
        /// passed through as given.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
		public static IChatRule[] GetRules(String category)
		{
            if (ClusterSupport.IsClusterClient)
            {
                return (IChatRule[])ClusterSupport.ExecuteCurrentMethod(new object[] { category });
            }
            
            ChatPortal portal = ChatSystem.Instance.GetCurrentPortal();
            lock (portal)
            {
                return portal.DataManager.GetRules(category);
            }
        }

        /// <summary>
        /// On the server path this delegates to GetRules, which checks IsClusterClient again, finds
        /// it false, and takes the portal lock itself.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
		public static IChatRule[] GetBadWords()
		{
            if (ClusterSupport.IsClusterClient)
            {
                return (IChatRule[])ClusterSupport.ExecuteCurrentMethod(new object[0]);
            }

            return GetRules("BadWord");
        }

        /// <summary>
        /// Same delegation as GetBadWords, using the "IPRule" category.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
		public static IChatRule[] GetIPRules()
		{
            if (ClusterSupport.IsClusterClient)
            {
                return (IChatRule[])ClusterSupport.ExecuteCurrentMethod(new object[0]);
            }
            
            return GetRules("IPRule");
        }

        /// <summary>
        /// Builds a rule with category "BadWord" from the expression and mode, leaves Sort unset,
        /// stores it with CreateRule and returns that same object.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
		public static IChatRule AddBadWord(String exp, String mode)
		{
            if (ClusterSupport.IsClusterClient)
            {
                return (IChatRule)ClusterSupport.ExecuteCurrentMethod(new object[] { exp, mode });
            }
            
            ChatPortal portal = ChatSystem.Instance.GetCurrentPortal();
            lock (portal)
            {
                IChatRule rule = portal.DataManager.CreateRuleInstance();
                rule.Category = "BadWord";
                rule.Expression = exp;
                rule.Mode = mode;

                portal.DataManager.CreateRule(rule);

                return rule;
            }
        }

        /// <summary>
        /// Looks the rule up by id alone, through the same data manager call that GetIPRule uses.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public static IChatRule GetBadWord(int ruleid)
        {
            if (ClusterSupport.IsClusterClient)
            {
                return (IChatRule)ClusterSupport.ExecuteCurrentMethod(new object[] { ruleid });
            }
            
            ChatPortal portal = ChatSystem.Instance.GetCurrentPortal();
            lock (portal)
            {
                return portal.DataManager.GetRule(ruleid);
            }
        }

        /// <summary>
        /// Passes the rule to UpdateRule as it is; the category is whatever the object already
        /// carries.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
		public static void UpdateBadWord(IChatRule rule)
		{
            if (ClusterSupport.IsClusterClient)
            {
                ClusterSupport.ExecuteCurrentMethod(new object[] { rule });
                return;
            }
            
            ChatPortal portal = ChatSystem.Instance.GetCurrentPortal();
            lock (portal)
            {
                portal.DataManager.UpdateRule(rule);
            }
        }

        /// <summary>
        /// Looks up and deletes under a single lock hold; an unknown id does nothing.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
		public static void RemoveBadWord(int ruleid)
		{
            if (ClusterSupport.IsClusterClient)
            {
                ClusterSupport.ExecuteCurrentMethod(new object[] { ruleid });
                return;
            }
            
            ChatPortal portal = ChatSystem.Instance.GetCurrentPortal();
            lock (portal)
            {
                IChatRule rule = portal.DataManager.GetRule(ruleid);
                if (rule != null)
                {
                    portal.DataManager.DeleteRule(rule);
                }
            }
        }

        /// <summary>
        /// Like AddBadWord, but it uses category "IPRule" and also sets Sort from the argument.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
		public static IChatRule AddIPRule(String exp, int sort, String mode)
		{
            if (ClusterSupport.IsClusterClient)
            {
                return (IChatRule)ClusterSupport.ExecuteCurrentMethod(new object[] { exp, sort, mode });
            }
            
            ChatPortal portal = ChatSystem.Instance.GetCurrentPortal();
            lock (portal)
            {
                IChatRule rule = portal.DataManager.CreateRuleInstance();

                rule.Category = "IPRule";
                rule.Expression = exp;
                rule.Sort = sort;
                rule.Mode = mode;

                portal.DataManager.CreateRule(rule);

                return rule;
            }
        }
        /// <summary>
        /// Looks the rule up by id through GetRule, just like GetBadWord.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public static IChatRule GetIPRule(int ruleid)
        {
            if (ClusterSupport.IsClusterClient)
            {
                return (IChatRule)ClusterSupport.ExecuteCurrentMethod(new object[] { ruleid });
            }
            
            ChatPortal portal = ChatSystem.Instance.GetCurrentPortal();
            lock (portal)
            {
                return portal.DataManager.GetRule(ruleid);
            }
        }

        /// <summary>
        /// Same data manager call as UpdateBadWord.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
		public static void UpdateIPRule(IChatRule rule)
		{
            if (ClusterSupport.IsClusterClient)
            {
                ClusterSupport.ExecuteCurrentMethod(new object[] { rule });
                return;
            }
            
            ChatPortal portal = ChatSystem.Instance.GetCurrentPortal();
            lock (portal)
            {
                portal.DataManager.UpdateRule(rule);
            }
        }

        /// <summary>
        /// Same lookup-then-delete pattern as RemoveBadWord; an unknown id does nothing.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
		public static void RemoveIPRule(int ruleid)
		{
            if (ClusterSupport.IsClusterClient)
            {
                ClusterSupport.ExecuteCurrentMethod(new object[] { ruleid });
                return;
            }
            
            ChatPortal portal = ChatSystem.Instance.GetCurrentPortal();
            lock (portal)
            {
                IChatRule rule = portal.DataManager.GetRule(ruleid);
                if (rule != null)
                {
                    portal.DataManager.DeleteRule(rule);
                }
            }
        }

        /// <summary>
        /// Never forwarded to the cluster and takes no lock; the string set always comes from the
        /// local ChatSystem.
        /// </summary>
        public static Strings GetStrings(String culture)
		{
            return ChatSystem.Instance.GetStrings(culture);
        }

        /// <summary>
        /// Each call may be a separate cluster round trip, so CurrentCulture, which calls this up
        /// to twice, may make two.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
		public static String GetCurrentPortalProperty(String propname)
		{
            if (ClusterSupport.IsClusterClient)
            {
                return (String)ClusterSupport.ExecuteCurrentMethod(new object[] { propname });
            }
            
            ChatPortal portal = ChatSystem.Instance.GetCurrentPortal();
            lock (portal)
            {
                return portal.GetProperty(propname);
            }
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
		public static IChatUserInfo GetChatUserInfo(String uniqueid)
		{
            if (ClusterSupport.IsClusterClient)
            {
                return (IChatUserInfo)ClusterSupport.ExecuteCurrentMethod(new object[] { uniqueid });
            }
            
            ChatPortal portal = ChatSystem.Instance.GetCurrentPortal();
            lock (portal)
            {
                return portal.DataManager.GetUserInfo(uniqueid);
            }
        }

        /// <summary>
        /// Picks a culture name in this order: a non-empty "CustomCulture" property; then, if
        /// "CultureType" is null, empty or "Client" and a web request is present, the request's
        /// first user language; and finally the thread's UI culture. For example, CustomCulture ""
        /// with CultureType "Client" and header languages ["fr-FR"] gives "fr-FR".
        /// </summary>
        public static String CurrentCulture
        {
            get
            {
                String culture = GetCurrentPortalProperty("CustomCulture");
                if (culture != null && culture != "")
                {
                    return culture;
                }

                String cultureType = GetCurrentPortalProperty("CultureType");
                if (cultureType == null || cultureType == "" || cultureType == "Client")
                {
                    // Outside an ASP.NET request there is no HttpContext, so the code drops
                    // straight to the thread culture.
                    System.Web.HttpContext context = System.Web.HttpContext.Current;
                    if (context != null)
                    {
                        try
                        {
                            // Only the first listed language counts. A null or empty
                            // UserLanguages, or a name that CultureInfo rejects, throws, and the
                            // empty catch sends control to the thread-culture fallback.
                            return new CultureInfo(context.Request.UserLanguages[0]).Name;
                        }
                        catch { }
                    }
                }

                // Also reached when CultureType has any value other than null, "" or "Client",
                // such as a fixed server setting.
                return System.Threading.Thread.CurrentThread.CurrentUICulture.ToString();
            }
        }

        /// <summary>
        /// Resolves the culture again on every read, so each access repeats the property lookups.
        /// </summary>
        public static Strings Strings
        {
            get
            {
                return GetStrings(CurrentCulture);
            }
        }

        /// <summary>
        /// Passes the number of days straight to the data manager, which decides the cutoff.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
		public static void DeleteMessagesBeforeDays(int days)
		{
            if (ClusterSupport.IsClusterClient)
            {
                ClusterSupport.ExecuteCurrentMethod(new object[] { days });
                return;
            }

            ChatPortal portal = ChatSystem.Instance.GetCurrentPortal();
            lock (portal)
            {
                portal.DataManager.DeleteMessagesBeforeDays(days);
            } 
        }

        /// <summary>
        /// Pages through stored messages for a location and place, and totalcount reports the full
        /// count without paging.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public static ChatMsgData[] GetMessages(String location, String placename,
            int pagesize, int pageindex,out Int32 totalcount)
        {
            if (ClusterSupport.IsClusterClient)
            {
                // The server's totalcount comes back in the argument array.
                object[] args = new object[] { location, placename, pagesize, pageindex, 0 };
                ChatMsgData[] msgs = (ChatMsgData[])ClusterSupport.ExecuteCurrentMethod(args);
                // This unboxing cast works only if args[4] still holds a boxed Int32 when the call
                // returns.
                totalcount = (int)args[4];
                return msgs;
            }
            
            ChatPortal portal = ChatSystem.Instance.GetCurrentPortal();
            lock (portal)
            {
                return portal.DataManager.GetMessages(location, placename, pagesize, pageindex, out totalcount);
           } 		
        }

        /// <summary>
        /// GetPlace("Messenger") returns the portal's Messenger property, which creates and starts
        /// the messenger if it is not running yet, so this call can start it.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public static String ExecutePartialMessenger(ChatIdentity identity)
        {
            if (ClusterSupport.IsClusterClient)
            {
                return (String)ClusterSupport.ExecuteCurrentMethod(new object[] { identity });
            }
            
            ChatPortal portal = ChatSystem.Instance.GetCurrentPortal();
            lock (portal)
            {
                ChatMessenger messenger = (ChatMessenger)portal.GetPlace("Messenger");

                return messenger.HandlePartial(identity);
            } 		
        }

        /// <summary>
        /// Like ExecutePartialMessenger, this may start the messenger before it sends the
        /// open-contact notice.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
		public static void ExecuteOpenContact(ChatIdentity identity,String contact)
        {
            if (ClusterSupport.IsClusterClient)
            {
                ClusterSupport.ExecuteCurrentMethod(new object[] { identity, contact });
                return;
            }
            
            ChatPortal portal = ChatSystem.Instance.GetCurrentPortal();
            lock (portal)
            {
                ChatMessenger messenger = (ChatMessenger)portal.GetPlace("Messenger");

                messenger.SendOpenContact(identity, contact);
            } 
        }

        /// <summary>
        /// Returns true when some user currently in the named place is an agent according to the
        /// data manager.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
		public static Boolean LSIsSessionActive(String placename)
		{
            if (ClusterSupport.IsClusterClient)
            {
                return (Boolean)ClusterSupport.ExecuteCurrentMethod(new object[] { placename });
            }
            
            ChatPortal portal = ChatSystem.Instance.GetCurrentPortal();
            lock (portal)
            {
                // Checked before GetPlace because GetPlace creates a channel that is not running
                // yet; this query must not start one as a side effect.
                if (!portal.IsPlaceStarted(placename))
                {
                    return false;
                }

                // GetPlace returns the existing channel here, and the code relies on it being a
                // SupportSessionChannel so it can enumerate its users.
                foreach (ChatPlaceUser user in (portal.GetPlace(placename) as SupportSessionChannel).GetAllUsers())
                {
                    if (portal.DataManager.IsAgent(user.Identity.UniqueId))
                    {
                        return true;
                    }
                }
            }

			return false;
		}

        /// <summary>
        /// True only if the "SupportAgent" channel is running and has connections, the department
        /// exists, and some user there who does not appear offline matches one of that department's
        /// agents. For example, a department named "sales" matches "Sales", and agent id "Bob"
        /// matches user "bob".
        /// </summary>
        public static Boolean HasOnlineDepartmentAgents(String department)
		{
            if (ClusterSupport.IsClusterClient)
            {
                return (Boolean)ClusterSupport.ExecuteCurrentMethod(new object[] { department });
            }
            
            ChatPortal portal = ChatSystem.Instance.GetCurrentPortal();
            lock (portal)
            {
                // A channel that is not running means no agents at all, and the check avoids
                // creating the channel.
                if (!portal.IsPlaceStarted("SupportAgent"))
                {
                    return false;
                }

                ChatPlace agentchannel = portal.GetPlace("SupportAgent");

                // A cheap early exit before the department and user scans.
                if (agentchannel.GetConnectionCount() == 0)
                {
                    return false;
                }

                SupportDepartment[] departments = portal.DataManager.GetDepartments();

                SupportDepartment dept = null;

                foreach (SupportDepartment candidate in departments)
                {
                    // The comparison ignores case, and the first department whose name matches is
                    // used.
                    if (String.Compare(candidate.Name, department, true) == 0)
                    {
                        dept = candidate;
                        break;
                    }
                }

                // An unknown department name gives false, the same answer as no agents online.
                if (dept == null)
                {
                    return false;
                }

                ChatPlaceUser[] users = agentchannel.GetAllUsers();
                foreach (ChatPlaceUser user in users)
                {
                    if (!user.AppearOffline)
                    {
                        foreach (SupportAgent agent in dept.Agents)
                        {
                            // Agent ids are also compared without regard to case against each
                            // user's UniqueId.
                            if (String.Compare(agent.UserId, user.Identity.UniqueId, true) == 0)
                            {
                                return true;
                            }
                        }
                    }
                }
            }

			return false;
		}

        /// <summary>
        /// Follows the same steps as HasOnlineDepartmentAgents but applies the stricter readiness
        /// test to each user.
        /// </summary>
        public static Boolean HasReadyDepartmentAgents(String department)
		{
            if (ClusterSupport.IsClusterClient)
            {
                return (Boolean)ClusterSupport.ExecuteCurrentMethod(new object[] { department });
            }
            
            ChatPortal portal = ChatSystem.Instance.GetCurrentPortal();
            lock (portal)
            {
                if (!portal.IsPlaceStarted("SupportAgent"))
                {
                    return false;
                }

                ChatPlace agentchannel = portal.GetPlace("SupportAgent");

                if (agentchannel.GetConnectionCount() == 0)
                {
                    return false;
                }

                SupportDepartment[] departments = portal.DataManager.GetDepartments();

                SupportDepartment dept = null;

                foreach (SupportDepartment candidate in departments)
                {
                    if (String.Compare(candidate.Name, department, true) == 0)
                    {
                        dept = candidate;
                        break;
                    }
                }

                if (dept == null)
                {
                    return false;
                }

                ChatPlaceUser[] users = agentchannel.GetAllUsers();
                foreach (ChatPlaceUser user in users)
                {
                    // "Ready" means the status is exactly "ONLINE", compared case-sensitively,
                    // and the agent does not appear offline, as in HasReadyAgents.
                    if (!user.AppearOffline && user.OnlineStatus == "ONLINE")
                    {
                        foreach (SupportAgent agent in dept.Agents)
                        {
                            if (String.Compare(agent.UserId, user.Identity.UniqueId, true) == 0)
                            {
                                return true;
                            }
                        }
                    }
                }
            }

			return false;
		}

        /// <summary>
        /// True when the "SupportAgent" channel has any user who does not appear offline, whatever
        /// the user's status text; this does not check agent registration or department.
        /// </summary>
        public static Boolean HasOnlineAgents()
		{
            if (ClusterSupport.IsClusterClient)
            {
                return (Boolean)ClusterSupport.ExecuteCurrentMethod(new object[0]);
            }
            
            ChatPortal portal = ChatSystem.Instance.GetCurrentPortal();
            lock (portal)
            {
                if (!portal.IsPlaceStarted("SupportAgent"))
                {
                    return false;
                }

                // The channel is already known to be running here, so GetPlace returns it and
                // creates nothing.
                ChatPlace
                agentchannel = portal.GetPlace("SupportAgent");

                if (agentchannel.GetConnectionCount() == 0)
                {
                    return false;
                }

                ChatPlaceUser[] users = agentchannel.GetAllUsers();
                foreach (ChatPlaceUser user in users)
                {
                    if (!user.AppearOffline)
                    {
                        return true;
                    }
                }
            }

			return false;
		}

        /// <summary>
        /// Like HasOnlineAgents, but a user also needs the exact status "ONLINE", so a user who
        /// does not appear offline but has any other status does not count.
        /// </summary>
        public static Boolean HasReadyAgents()
		{
            if (ClusterSupport.IsClusterClient)
            {
                return (Boolean)ClusterSupport.ExecuteCurrentMethod(new object[0]);
            }
            
            ChatPortal portal = ChatSystem.Instance.GetCurrentPortal();
            lock (portal)
            {
                if (!portal.IsPlaceStarted("SupportAgent"))
                {
                    return false;
                }

                ChatPlace
                    agentchannel = portal.GetPlace("SupportAgent");

                if (agentchannel.GetConnectionCount() == 0)
                {
                    return false;
                }

                ChatPlaceUser[] users = agentchannel.GetAllUsers();
                foreach (ChatPlaceUser user in users)
                {
                    if (!user.AppearOffline && user.OnlineStatus == "ONLINE")
                    {
                        return true;
                    }
                }
            }

			return false;
		}

        /// <summary>
        /// Returns department names in the order the data manager lists them, or an empty array
        /// when there are none.
        /// </summary>
        public static String[] GetDepartments()
		{
            if (ClusterSupport.IsClusterClient)
            {
                return (String[])ClusterSupport.ExecuteCurrentMethod(new object[0]);
            }         
            
            ChatPortal portal = ChatSystem.Instance.GetCurrentPortal();
            lock (portal)
            {
                SupportDepartment[] departments = portal.DataManager.GetDepartments();
                String[] result = new String[departments.Length];
                for (int i = 0; i < departments.Length;i++)
                {
                    result[i] = departments[i].Name;
                }

                return result;
            }
        }

        /// <summary>
        /// Returns its input unchanged; on a cluster client the bytes make a full round trip, so
        /// the result is what the server echoed back.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public static byte[] NLBTestData(byte[] data)
        {
            if (ClusterSupport.IsClusterClient)
            {
                return (byte[])ClusterSupport.ExecuteCurrentMethod(new object[] { data });
            }

            return data;
        }
    }
}
