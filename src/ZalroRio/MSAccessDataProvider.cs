/*
 * Stores and loads the chat application's data in an OLE DB database using Access SQL syntax (TOP,
 * bracketed names), through one connection that the constructor opens and every method shares via
 * CreateCommand. Each table name is the constructor's prefix followed by a base name. Values go in
 * through SetParameter, which turns null into a typed database null and dates into fixed-width
 * text. Several writers try an UPDATE and, when no row changed, run an INSERT on the same command
 * with the parameters already added. The create methods read the table's largest id back
 * afterwards, and Dispose releases the connection, so no method can run after it.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.OleDb;
using System.Text;
using System.Web;
using System.Web.SessionState;
namespace ZalroRio
{
	/// <summary>
	/// Implements the app and chat data interfaces on top of BaseDataProvider; one instance owns
	/// one open connection, and each method runs its statements synchronously on it.
	/// </summary>
	public class MSAccessDataProvider : BaseDataProvider, IAppDataProvider, IChatDataProvider, IDisposable
	{
		/// <summary>
		/// Opened in the constructor and used by every command CreateCommand makes; Dispose
		/// releases it.
		/// </summary>
		private OleDbConnection conn;
		/// <summary>
		/// Put in front of every table name, so one database can hold several sets of these tables;
		/// it is concatenated into the SQL text, not passed as a parameter.
		/// </summary>
		private string prefix;
		private AppPortal _portal;

        /// <summary>
        /// The connection is opened here, so a bad connection string or an unreachable database
        /// fails construction rather than the first query.
        /// </summary>
        public MSAccessDataProvider(AppPortal portal,string connectionstring,string objectprefix)
        {
       		_portal=portal;
            prefix = objectprefix;

            conn = new OleDbConnection(connectionstring);
            conn.Open();
        }
        public ZalroRio.AppPortal Portal {
        	get{return _portal;}
        }
		/// <summary>
		/// Every method reaches the database through conn, so the provider cannot be used once this
		/// has run.
		/// </summary>
		public void Dispose()
		{
			conn.Dispose();
		}

		/// <summary>
		/// Each call gives a fresh command bound to the shared connection, so no two methods share
		/// a parameter collection. A method may reuse its own command for follow-up statements,
		/// which keeps the parameters it has already added.
		/// </summary>
		public OleDbCommand CreateCommand()
		{
			OleDbCommand cmd=new OleDbCommand();
			cmd.Connection=conn;
			return cmd;
		}

		/// <summary>
		/// Adds one parameter and chooses its type from the value: null or DBNull becomes a
		/// VarWChar(50) null, a DateTime becomes 19-character text, and any other value lets OleDb
		/// infer the type from the object.
		/// </summary>
		private void SetParameter(OleDbParameterCollection pcoll,string pname,object obj)
		{
		 	if(pcoll==null)throw new ArgumentNullException("pcoll");
			if(obj==null || Convert.IsDBNull(obj))
			{
		        // Both null and DBNull end up here, so callers may pass either to store a database
		        // null.
		        pcoll.Add(pname,OleDbType.VarWChar,50).Value = DBNull.Value;
		    }else if(obj is DateTime)
			{
				DateTime dt=(DateTime)obj;

		        // yyyy-MM-dd HH:mm:ss is 4+1+2+1+2+1+2+1+2+1+2 = 19 characters on a 24-hour clock
		        // with no fraction, so any sub-second part of the DateTime is dropped before it is
		        // stored or compared.
		        pcoll.Add(pname, OleDbType.Char, 19).Value = dt.ToString("yyyy-MM-dd HH:mm:ss");
			}else
		        pcoll.Add(pname, obj);
		}
		/// <summary>
		/// Returns SettingData from the row with this name, or null when no such row exists.
		/// </summary>
		public string LoadSetting(string name)
		{
			if(name==null)throw new ArgumentNullException("name");
			OleDbCommand cmd=CreateCommand();
			cmd.CommandText="SELECT SettingData FROM "+prefix+"Settings WHERE SettingName=@Name";
			SetParameter(cmd.Parameters,"@Name",name);
			using(IDataReader rd=cmd.ExecuteReader())
			{
				if(rd.Read())
					return rd.GetString(0);
			}
			return null;
		}
		/// <summary>
		/// A null data deletes the setting. Any other value is upserted: the UPDATE runs first, and
		/// the INSERT runs only when no row matched.
		/// </summary>
		public void SaveSetting(string name,string data)
		{
			if(name==null)throw new ArgumentNullException("name");
			OleDbCommand cmd=CreateCommand();
			if(data==null)
			{
				cmd.CommandText="DELETE FROM "+prefix+"Settings WHERE SettingName=@Name";
				SetParameter(cmd.Parameters,"@Name",name);
				cmd.ExecuteNonQuery();
			}else
			{
				cmd.CommandText="UPDATE "+prefix+"Settings SET SettingData=@Data WHERE SettingName=@Name";
				SetParameter(cmd.Parameters,"@Data",data);
				SetParameter(cmd.Parameters,"@Name",name);
				int countupdated=cmd.ExecuteNonQuery();
				if(countupdated==0)
				{
					// The INSERT lists SettingData before SettingName so its placeholders come in
					// the same order as the UPDATE's, which lets the two parameters already on the
					// command be reused unchanged.
					cmd.CommandText="INSERT INTO "+prefix+"Settings (SettingData,SettingName) VALUES (@Data,@Name)";
					cmd.ExecuteNonQuery();
				}
			}
		
		}
		/// <summary>
		/// For an unregistered user, returns a fresh AppUserInfo with IsStored false and runs no
		/// query. For a registered user, copies the stored row in, and IsStored turns true only
		/// when that row exists.
		/// </summary>
		public IChatUserInfo GetUserInfo(string userid)
		{
			AppUserInfo info=new AppUserInfo(userid);
			info.IsStored=false;
			if(!ChatProvider.GetInstance(Portal).IsRegisteredUser(userid))
			{
				return info;
			}
			OleDbCommand cmd=CreateCommand();
			cmd.CommandText="SELECT DisplayName,Description,ServerProperties,PublicProperties,PrivateProperties,BuildinContacts,BuildinIgnores FROM "+prefix+"User WHERE UserId=@userid";
			SetParameter(cmd.Parameters,"@userid",userid);

			using(IDataReader rd=cmd.ExecuteReader())
			{
				if(rd.Read())
				{
					// Each column is null-checked, so any profile field may be missing in the
					// database and then shows as null.
					info.DisplayName=rd.IsDBNull(0)?null:rd.GetString(0);
					info.Description=rd.IsDBNull(1)?null:rd.GetString(1);
					info.ServerProperties=rd.IsDBNull(2)?null:rd.GetString(2);
					info.PublicProperties=rd.IsDBNull(3)?null:rd.GetString(3);
					info.PrivateProperties=rd.IsDBNull(4)?null:rd.GetString(4);
					info.BuildinContacts=rd.IsDBNull(5)?null:rd.GetString(5);
					info.BuildinIgnores=rd.IsDBNull(6)?null:rd.GetString(6);
					info.IsStored=true;

				}
			}
			return info;
		}
		/// <summary>
		/// Saves a profile only for a registered user and returns silently otherwise; the cast
		/// means chatinfo must be an AppUserInfo.
		/// </summary>
		public void UpdateUserInfo(IChatUserInfo chatinfo)
		{
	     	AppUserInfo info=(AppUserInfo)chatinfo;
			if(!ChatProvider.GetInstance(Portal).IsRegisteredUser(info.UserId))
				return;
			OleDbCommand cmd=CreateCommand();
			cmd.CommandText="UPDATE "+prefix+"User SET DisplayName=@name,Description=@desc,ServerProperties=@server,PublicProperties=@public,PrivateProperties=@private,BuildinContacts=@contacts,BuildinIgnores=@ignores WHERE UserId=@userid";

			OleDbParameterCollection pcoll=cmd.Parameters;
			SetParameter(pcoll,"@name",info.DisplayName);
			SetParameter(pcoll,"@desc",info.Description);

			SetParameter(pcoll,"@server",info.ServerProperties);
			SetParameter(pcoll,"@public",info.PublicProperties);
			SetParameter(pcoll,"@private",info.PrivateProperties);
			SetParameter(pcoll,"@contacts",info.BuildinContacts);
			SetParameter(pcoll,"@ignores",info.BuildinIgnores);
			SetParameter(pcoll,"@userid",info.UserId);



			// Zero rows updated means the user has no profile row yet. The same parameters are
			// then reused for an INSERT whose column list ends with UserId, matching the UPDATE's
			// placeholder order.
			int countupdated=cmd.ExecuteNonQuery();
			if(countupdated==0)
			{
				cmd.CommandText="INSERT INTO "+prefix+"USER (DisplayName,Description,ServerProperties,PublicProperties,PrivateProperties,BuildinContacts,BuildinIgnores,UserId) VALUES (@name,@desc,@server,@public,@private,@contacts,@ignores,@userid)";

				cmd.ExecuteNonQuery();
			}
			// Marks the object as persisted whichever of the two statements wrote it.
			info.IsStored=true;
		}
		
		/// <summary>
		/// Always returns an AppPortalInfo. When no row exists for the name, Properties keeps
		/// whatever value the object was constructed with.
		/// </summary>
		public IChatPortalInfo GetPortalInfo(string portalname)
		{
			AppPortalInfo info=new AppPortalInfo(portalname);
			OleDbCommand cmd=CreateCommand();
			cmd.CommandText="SELECT Properties FROM "+prefix+"Portal WHERE PortalName=@portalname";
			SetParameter(cmd.Parameters,"@portalname",portalname);

			using(IDataReader rd=cmd.ExecuteReader())
			{
				if(rd.Read())
				{
					info.Properties=rd.IsDBNull(0)?null:rd.GetString(0);

				}
			}
			return info;
		}
		/// <summary>
		/// Upserts the portal's properties: UPDATE by name, then INSERT with Properties listed
		/// first so the existing parameters line up with the new statement.
		/// </summary>
		public void UpdatePortalInfo(IChatPortalInfo portalinfo)
		{
	     	AppPortalInfo info=(AppPortalInfo)portalinfo;
			OleDbCommand cmd=CreateCommand();
			cmd.CommandText="UPDATE "+prefix+"Portal SET Properties=@props WHERE PortalName=@portalname";

			OleDbParameterCollection pcoll=cmd.Parameters;
			SetParameter(pcoll,"@props",info.Properties);
			SetParameter(pcoll,"@portalname",info.PortalName);

			int countupdated=cmd.ExecuteNonQuery();
			if(countupdated==0)
			{
				cmd.CommandText="INSERT INTO "+prefix+"Portal (Properties,PortalName) VALUES (@props,@portalname)";

				cmd.ExecuteNonQuery();
			}
		}
		/// <summary>
		/// Orders lobbies by SortIndex and then LobbyId, so lobbies with equal SortIndex come out
		/// by id. All sixteen columns are read without null checks, so each lobby row is expected
		/// to hold a value in every one of them.
		/// </summary>
		public IChatLobby[] GetLobbies()
		{
			ArrayList list=new ArrayList();
			OleDbCommand cmd=CreateCommand();
			cmd.CommandText="SELECT LobbyId,Title,Topic,Announcement,MaxOnlineCount,Locked,AllowAnonymous,Password,Description,Integration,ManagerList,MaxIdleMinute,AutoAwayMinute,HistoryCount,HistoryDay,SortIndex FROM "+prefix+"Lobby ORDER BY SortIndex ASC,LobbyId ASC";

			using(IDataReader rd=cmd.ExecuteReader())
			{
				while(rd.Read())
				{
					AppLobby info=new AppLobby();
					// Values are read by position, so this order has to match the SELECT list
					// above.
					info.LobbyId=rd.GetInt32(0);
					info.Title=rd.GetString(1);
					info.Topic=rd.GetString(2);
					info.Announcement=rd.GetString(3);
					info.MaxOnlineCount=rd.GetInt32(4);
					info.Locked=rd.GetBoolean(5);
					info.AllowAnonymous=rd.GetBoolean(6);
					info.Password=rd.GetString(7);
					info.Description=rd.GetString(8);
					info.Integration=rd.GetString(9);
					info.ManagerList=rd.GetString(10);
					info.MaxIdleMinute=rd.GetInt32(11);
					info.AutoAwayMinute=rd.GetInt32(12);
					info.HistoryCount=rd.GetInt32(13);
					info.HistoryDay=rd.GetInt32(14);
					info.SortIndex=rd.GetInt32(15);
					list.Add(info);
				}
			}


			// ToArray with the interface type yields an IChatLobby[] directly; an empty table
			// gives an empty array, not null.
			return (IChatLobby[])list.ToArray(typeof(IChatLobby));
		}
		/// <summary>
		/// Returns null when no lobby has this id.
		/// </summary>
		public IChatLobby GetLobby(int lobbyid)
		{
			OleDbCommand cmd=CreateCommand();
			cmd.CommandText="SELECT LobbyId,Title,Topic,Announcement,MaxOnlineCount,Locked,AllowAnonymous,Password,Description,Integration,ManagerList,MaxIdleMinute,AutoAwayMinute,HistoryCount,HistoryDay,SortIndex FROM "+prefix+"Lobby WHERE LobbyId=@lobbyid";
			SetParameter(cmd.Parameters,"@lobbyid",lobbyid);

			using(IDataReader rd=cmd.ExecuteReader())
			{
				if(!rd.Read())
					return null;
				AppLobby info=new AppLobby();
				// The id comes from the argument rather than column 0; the WHERE clause makes the
				// two equal.
				info.LobbyId=lobbyid;
				info.Title=rd.GetString(1);
				info.Topic=rd.GetString(2);
				info.Announcement=rd.GetString(3);
				info.MaxOnlineCount=rd.GetInt32(4);
				info.Locked=rd.GetBoolean(5);
				info.AllowAnonymous=rd.GetBoolean(6);
				info.Password=rd.GetString(7);
				info.Description=rd.GetString(8);
				info.Integration=rd.GetString(9);
				info.ManagerList=rd.GetString(10);
				info.MaxIdleMinute=rd.GetInt32(11);
				info.AutoAwayMinute=rd.GetInt32(12);
				info.HistoryCount=rd.GetInt32(13);
				info.HistoryDay=rd.GetInt32(14);
				info.SortIndex=rd.GetInt32(15);

				return info;

			}
		}
		/// <summary>
		/// Inserts the lobby without a LobbyId so the database assigns one, then reads back
		/// MAX(LobbyID) and stores that on the object as the new id.
		/// </summary>
		public void CreateLobby(IChatLobby ilobby)
		{
	     	AppLobby info=(AppLobby)ilobby;
			OleDbCommand cmd=CreateCommand();
			// Password is bracketed in the SQL. The column list puts HistoryDay before
			// HistoryCount, the same order in which the parameters below are added.
			cmd.CommandText="INSERT INTO "+prefix+"Lobby (Title,Topic,Announcement,MaxOnlineCount,Locked,AllowAnonymous,[Password],Description,Integration,ManagerList,MaxIdleMinute,AutoAwayMinute,HistoryDay,HistoryCount,SortIndex) VALUES (@title,@topic,@announce,@maxonline,@locked,@anony,@pwd,@description,@integration,@managerlist,@maxidle,@autoaway,@hisday,@hiscount,@sort)";
			OleDbParameterCollection pcoll=cmd.Parameters;
			SetParameter(pcoll,"@title",info.Title);
			SetParameter(pcoll,"@topic",info.Topic);
			SetParameter(pcoll,"@announce",info.Announcement);
			SetParameter(pcoll,"@maxonline",info.MaxOnlineCount);
			SetParameter(pcoll,"@locked",info.Locked);
			SetParameter(pcoll,"@anony",info.AllowAnonymous);
			SetParameter(pcoll,"@pwd",info.Password);
			SetParameter(pcoll,"@description",info.Description);
			SetParameter(pcoll,"@integration",info.Integration);
			SetParameter(pcoll,"@managerlist",info.ManagerList);
			SetParameter(pcoll,"@maxidle",info.MaxIdleMinute);
			SetParameter(pcoll,"@autoaway",info.AutoAwayMinute);
			SetParameter(pcoll,"@hisday",info.HistoryDay);
			SetParameter(pcoll,"@hiscount",info.HistoryCount);
			SetParameter(pcoll,"@sort",info.SortIndex);
			cmd.ExecuteNonQuery();

			
			// The command still carries its parameters, but this query has no placeholders; the
			// highest id in the table is taken as the id of the row just inserted.
			cmd.CommandText="SELECT MAX(LobbyID) FROM "+prefix+"Lobby";
			info.LobbyId=Convert.ToInt32(cmd.ExecuteScalar());
		}
		/// <summary>
		/// Reads only LobbyId from the argument, so any IChatLobby works here, unlike the methods
		/// that cast to AppLobby.
		/// </summary>
		public void DeleteLobby(IChatLobby ilobby)
		{
			OleDbCommand cmd=CreateCommand();
			cmd.CommandText="DELETE FROM "+prefix+"Lobby WHERE LobbyId=@lobbyid";
			SetParameter(cmd.Parameters,"@lobbyid",ilobby.LobbyId);
			cmd.ExecuteNonQuery();
		}
		/// <summary>
		/// Overwrites every column of the lobby with this id. When the id is absent, no row changes
		/// and nothing signals it.
		/// </summary>
		public void UpdateLobby(IChatLobby ilobby)
		{
	     	AppLobby info=(AppLobby)ilobby;
			OleDbCommand cmd=CreateCommand();
			cmd.CommandText="UPDATE "+prefix+"Lobby SET Title=@title,Topic=@topic,Announcement=@announce,MaxOnlineCount=@maxonline,Locked=@locked,AllowAnonymous=@anony,[Password]=@pwd,Description=@description,Integration=@integration,ManagerList=@managerlist,MaxIdleMinute=@maxidle,AutoAwayMinute=@autoaway,HistoryDay=@hisday,HistoryCount=@hiscount,SortIndex=@sort WHERE LobbyId=@lobbyid";
			OleDbParameterCollection pcoll=cmd.Parameters;
			SetParameter(pcoll,"@title",info.Title);
			SetParameter(pcoll,"@topic",info.Topic);
			SetParameter(pcoll,"@announce",info.Announcement);
			SetParameter(pcoll,"@maxonline",info.MaxOnlineCount);
			SetParameter(pcoll,"@locked",info.Locked);
			SetParameter(pcoll,"@anony",info.AllowAnonymous);
			SetParameter(pcoll,"@pwd",info.Password);
			SetParameter(pcoll,"@description",info.Description);
			SetParameter(pcoll,"@integration",info.Integration);
			SetParameter(pcoll,"@managerlist",info.ManagerList);
			SetParameter(pcoll,"@maxidle",info.MaxIdleMinute);
			SetParameter(pcoll,"@autoaway",info.AutoAwayMinute);
			SetParameter(pcoll,"@hisday",info.HistoryDay);
			SetParameter(pcoll,"@hiscount",info.HistoryCount);
			SetParameter(pcoll,"@sort",info.SortIndex);
			// LobbyId is added last because its placeholder is last, in the WHERE clause.
			SetParameter(pcoll,"@lobbyid",info.LobbyId);

			cmd.ExecuteNonQuery();
		}
		/// <summary>
		/// The query has no ORDER BY, so rules come back in whatever order the database returns
		/// them; the Sort value is loaded so callers can order by it.
		/// </summary>
		public IChatRule[] GetRules()
		{
			ArrayList list=new ArrayList();
			OleDbCommand cmd=CreateCommand();
			cmd.CommandText="SELECT RuleId,Disabled,RuleMode,Expression,Category,SortIndex FROM "+prefix+"Rule";

			using(IDataReader rd=cmd.ExecuteReader())
			{
				while(rd.Read())
				{
					AppRule info=new AppRule();
					info.RuleId=rd.GetInt32(0);
					info.Disabled=rd.GetBoolean(1);
					// Mode and Sort are filled from the RuleMode and SortIndex columns.
					info.Mode=rd.GetString(2);
					info.Expression=rd.GetString(3);
					info.Category=rd.GetString(4);
					info.Sort=rd.GetInt32(5);
					list.Add(info);
				}
			}


			return (IChatRule[])list.ToArray(typeof(IChatRule));
		}
		/// <summary>
		/// Returns null when no rule has this id; RuleId is taken from the argument, as in
		/// GetLobby.
		/// </summary>
		public IChatRule GetRule(int ruleid)
		{
			OleDbCommand cmd=CreateCommand();
			cmd.CommandText="SELECT RuleId,Disabled,RuleMode,Expression,Category,SortIndex FROM "+prefix+"Rule WHERE RuleId=@ruleid";
			SetParameter(cmd.Parameters,"@ruleid",ruleid);

			using(IDataReader rd=cmd.ExecuteReader())
			{
				if(!rd.Read())
					return null;
				AppRule info=new AppRule();
				info.RuleId=ruleid;
				info.Disabled=rd.GetBoolean(1);
				info.Mode=rd.GetString(2);
				info.Expression=rd.GetString(3);
				info.Category=rd.GetString(4);
				info.Sort=rd.GetInt32(5);

				return info;
			}
		}
		/// <summary>
		/// Inserts the rule without an id, then reads the table's largest RuleId back into the
		/// object as the new rule's id.
		/// </summary>
		public void CreateRule(IChatRule irule)
		{
	     	AppRule info=(AppRule)irule;
			OleDbCommand cmd=CreateCommand();
			cmd.CommandText="INSERT INTO "+prefix+"Rule (Category,Disabled,RuleMode,Expression,SortIndex) VALUES (@category,@disabled,@mode,@expression,@sort)";
			OleDbParameterCollection pcoll=cmd.Parameters;
			SetParameter(pcoll,"@category",info.Category);
			SetParameter(pcoll,"@disabled",info.Disabled);
			SetParameter(pcoll,"@mode",info.Mode);
			SetParameter(pcoll,"@expression",info.Expression);
			SetParameter(pcoll,"@sort",info.Sort);
			cmd.ExecuteNonQuery();

			
			cmd.CommandText="SELECT MAX(RuleId) FROM "+prefix+"Rule";
			info.RuleId=Convert.ToInt32(cmd.ExecuteScalar());
		}
		/// <summary>
		/// Reads only RuleId from the argument, so no cast to AppRule is needed.
		/// </summary>
		public void DeleteRule(IChatRule irule)
		{
			OleDbCommand cmd=CreateCommand();
			cmd.CommandText="DELETE FROM "+prefix+"Rule WHERE RuleId=@ruleid";
			SetParameter(cmd.Parameters,"@ruleid",irule.RuleId);
			cmd.ExecuteNonQuery();
		}
		/// <summary>
		/// Overwrites all five stored fields of the rule with this id; RuleId is added last to
		/// match its placeholder in the WHERE clause.
		/// </summary>
		public void UpdateRule(IChatRule irule)
		{
	     	AppRule info=(AppRule)irule;
			OleDbCommand cmd=CreateCommand();
			cmd.CommandText="UPDATE "+prefix+"Rule SET Category=@category,Disabled=@disabled,RuleMode=@mode,Expression=@expression,SortIndex=@sort WHERE RuleId=@ruleid";
			OleDbParameterCollection pcoll=cmd.Parameters;
			SetParameter(pcoll,"@category",info.Category);
			SetParameter(pcoll,"@disabled",info.Disabled);
			SetParameter(pcoll,"@mode",info.Mode);
			SetParameter(pcoll,"@expression",info.Expression);
			SetParameter(pcoll,"@sort",info.Sort);
			SetParameter(pcoll,"@ruleid",info.RuleId);
			cmd.ExecuteNonQuery();
		}
		/// <summary>
		/// Drops the event without error when message is longer than 3000 characters or when
		/// SkipEvent from the base class says to skip it. message must not be null, because its
		/// Length is read first.
		/// </summary>
		public void LogEvent(ChatPlace place,ChatIdentity user,string category,string message)
		{
			//discard invalid message
			if(message.Length>3000)return;
			if(SkipEvent(place,user,category))
				return;

			OleDbCommand cmd=CreateCommand();
			cmd.CommandText="INSERT INTO "+prefix+"LogEvent (EvtTime,Category,Portal,Place,UserName,UserId,Message) VALUES (@time,@category,@portal,@place,@username,@userid,@message)";
			OleDbParameterCollection pcoll=cmd.Parameters;
			// The time is the server's local clock, stored as the 19-character text that
			// SetParameter produces.
			SetParameter(pcoll,"@time",DateTime.Now);
			SetParameter(pcoll,"@category",category);
			SetParameter(pcoll,"@portal",place.Portal.Name);
			SetParameter(pcoll,"@place",place.PlaceName);
			// When user is null, both the user name and the user id are stored as nulls.
			SetParameter(pcoll,"@username",user==null?(object)DBNull.Value:user.DisplayName);
			SetParameter(pcoll,"@userid",user==null?(object)DBNull.Value:user.UniqueId);
			SetParameter(pcoll,"@message",message);
			cmd.ExecuteNonQuery();
		}
		/// <summary>
		/// place and sender must be non-null. target may be null for a message to the whole place,
		/// and then both target columns are stored as nulls.
		/// </summary>
		public void LogMessage(ChatPlace place,ChatIdentity sender,ChatIdentity target,bool whisper,string text,string html)
		{
 			OleDbCommand cmd=CreateCommand();
			cmd.CommandText = "INSERT INTO "+prefix+"LogMessage (MsgTime,Location,Place,Sender,SenderId,Target,TargetId,Whisper,IPAddress,[Text],Html) VALUES (@time,@location,@place,@sender,@senderid,@target,@targetid,@whisper,@ipaddr,@text,@html)";
			OleDbParameterCollection pcoll=cmd.Parameters;
			SetParameter(pcoll,"@time",DateTime.Now);
			SetParameter(pcoll,"@location",place.Location);
			SetParameter(pcoll,"@place",place.PlaceName);
			SetParameter(pcoll,"@sender",sender.DisplayName);
			SetParameter(pcoll,"@senderid",sender.UniqueId);
			SetParameter(pcoll,"@target",target==null?(object)DBNull.Value:target.DisplayName);
			SetParameter(pcoll,"@targetid",target==null?(object)DBNull.Value:target.UniqueId);
			// Whisper is stored as the integer 1 or 0, which the loaders read back with GetInt32.
			SetParameter(pcoll,"@whisper",whisper?1:0);
			SetParameter(pcoll,"@ipaddr",sender.IPAddress);
			SetParameter(pcoll,"@text",text==null?(object)DBNull.Value:text);
			SetParameter(pcoll,"@html",html==null?(object)DBNull.Value:html);
			cmd.ExecuteNonQuery();
		}
 		/// <summary>
 		/// Writes one instant message. offline is stored as 1 or 0, and LoadInstantOfflineMessages
 		/// later selects only the rows with Offline=1.
 		/// </summary>
 		public void LogInstantMessage(ChatIdentity sender, string targetid, string targetname, bool offline, string text, string html)
 		{
			OleDbCommand cmd=CreateCommand();
			cmd.CommandText = "INSERT INTO "+prefix+"InstantMessage (MsgTime,Sender,SenderId,Target,TargetId,Offline,IPAddress,[Text],Html) VALUES (@time,@sender,@senderid,@target,@targetid,@offline,@ipaddr,@text,@html)";
			OleDbParameterCollection pcoll=cmd.Parameters;
			SetParameter(pcoll,"@time",DateTime.Now);
			SetParameter(pcoll,"@sender",sender.DisplayName);
			SetParameter(pcoll,"@senderid",sender.UniqueId);
			SetParameter(pcoll,"@target",targetname);
			SetParameter(pcoll,"@targetid",targetid);
			SetParameter(pcoll,"@offline",offline?1:0);
			SetParameter(pcoll,"@ipaddr",sender.IPAddress);
			SetParameter(pcoll,"@text",text==null?(object)DBNull.Value:text);
			SetParameter(pcoll,"@html",html==null?(object)DBNull.Value:html);
			cmd.ExecuteNonQuery();

		}
		
 		/// <summary>
 		/// Fetches the newest maxcount messages in the place posted at or after afterdate, then
 		/// reverses them so the result runs oldest to newest. For example, with maxcount 20 and 50
 		/// matching rows, the 20 most recent are read newest first and returned with the oldest of
 		/// those 20 first.
 		/// </summary>
 		public ChatMsgData[] LoadChannelHistoryMessages(string channelname,int maxcount,DateTime afterdate)
		{
			 ArrayList list=new ArrayList();
			OleDbCommand cmd=CreateCommand();
			// maxcount is written into the SQL text because TOP takes it there, while the place
			// and the date go in as parameters.
			cmd.CommandText="SELECT TOP "+maxcount.ToString()+" MessageId,MsgTime,Location,SenderId,Sender,TargetId,Target,Whisper,[Text],Html FROM "+prefix+"LogMessage WHERE Place=@placename AND MsgTime>=@afterdate ORDER BY MsgTime DESC";
			SetParameter(cmd.Parameters,"@placename",channelname);
			SetParameter(cmd.Parameters,"@afterdate",afterdate);


			using(IDataReader rd=cmd.ExecuteReader())
			{
				while(rd.Read())
				{
					ChatMsgData info=new ChatMsgData();
					info.MessageId=rd.GetInt32(0);
					info.Time=rd.GetDateTime(1);
					info.Location = rd.GetString(2);
					info.SenderId=rd.GetString(3);
					info.Sender=rd.GetString(4);

					// The target, text and html columns may be null and are checked; the location
					// and sender columns are read without a check.
					if(!rd.IsDBNull(5))info.TargetId = rd.GetString(5);

					if(!rd.IsDBNull(6))info.Target=rd.GetString(6);
				 	if(!rd.IsDBNull(8))info.Text=rd.GetString(8);
					if(!rd.IsDBNull(9))info.Html=rd.GetString(9);
					info.Whisper=rd.GetInt32(7)==1;

					list.Add(info);

				}
			}
			// Undoes the DESC order of the query so callers get the messages in chronological
			// order.
			list.Reverse();

			return (ChatMsgData[])list.ToArray(typeof(ChatMsgData));
		}
		
		
		public ChatMsgData[] LoadInstantOfflineMessages(string targetid,DateTime time)
		{
 			 ArrayList list=new ArrayList();
			OleDbCommand cmd=CreateCommand();
			cmd.CommandText="SELECT MessageId,MsgTime,SenderId,Sender,TargetId,Target,Offline,[Text],Html FROM "+prefix+"InstantMessage WHERE Offline=1 AND MsgTime>@time AND TargetId=@targetid ORDER BY MsgTime DESC";
			// Parameters are added in the order their placeholders appear: time first, then
			// target.
			SetParameter(cmd.Parameters,"@time",time);
			SetParameter(cmd.Parameters,"@targetid",targetid);

			using(IDataReader rd=cmd.ExecuteReader())
			{
				while(rd.Read())
				{
					ChatMsgData info=new ChatMsgData();
					info.MessageId=rd.GetInt32(0);
					info.Location="Messenger";
					info.Time=rd.GetDateTime(1);
					info.SenderId=rd.GetString(2);
					info.Sender=rd.GetString(3);
					info.TargetId=rd.GetString(4);
					info.Target=rd.GetString(5);
				 	if(!rd.IsDBNull(7))info.Text=rd.GetString(7);
					if(!rd.IsDBNull(8))info.Html=rd.GetString(8);
					info.Offline=rd.GetInt32(6)==1;

					list.Add(info);

				}
			}
			list.Reverse();

			return (ChatMsgData[])list.ToArray(typeof(ChatMsgData));
		}
		
		/// <summary>
		/// Builds one SELECT from the arguments and returns the matches newest first, without
		/// reversing. maxid pages backwards: int.MaxValue means no cap, and any other value keeps
		/// only MessageId below it, so passing the smallest id of one page as maxid fetches the
		/// next older page. A pagesize from 1 to int.MaxValue-1 adds TOP; 0, negative values and
		/// int.MaxValue return every match.
		/// </summary>
		public ChatMsgData[] LoadInstantMessages(string ownerid,string targetid,bool offlineOnly,int maxid,int pagesize)
		{
			ArrayList list=new ArrayList();
			StringBuilder sb=new StringBuilder();
			OleDbCommand cmd=CreateCommand();
			sb.Append("SELECT ");
			if(pagesize>0 && pagesize<int.MaxValue)
			{
				sb.Append("TOP ");
				sb.Append(pagesize);
				sb.Append(" ");
			}
			sb.Append("MessageId,MsgTime,SenderId,Sender,TargetId,Target,Offline,[Text],Html ");
			sb.Append("From ");
			sb.Append(prefix);
			sb.Append("InstantMessage ");
			sb.Append("WHERE ");
			if(offlineOnly)
			{
				if(maxid<int.MaxValue)
				{
					sb.Append(" MessageId<@maxid AND Offline=1 ");
					SetParameter(cmd.Parameters,"@maxid",maxid);
				}else
				{
					sb.Append(" Offline=1 ");
				}
			}else
			{
				if(maxid<int.MaxValue)
				{
					sb.Append(" MessageId<@maxid ");
					SetParameter(cmd.Parameters,"@maxid",maxid);
				}else
				{
					// 1=1 keeps the WHERE clause valid when no id cap and no offline filter apply,
					// so the AND clauses below can always be appended.
					sb.Append(" 1=1 ");
				}
			}
			// With owner and target both empty, no participant filter is added. With only target,
			// the query keeps messages that target sent or received; with only owner, messages
			// that owner sent or received. With both, the clause keeps the conversation between
			// the two in either direction.
			if(ownerid==null || ownerid=="")
			{
				if(targetid==null || targetid=="")
				{
				}else
				{
					sb.Append(" AND ( SenderId=@targetid OR TargetId=@targetid ) ");
					SetParameter(cmd.Parameters,"@targetid",targetid);
				}
			}else
			{
				if(targetid==null || targetid=="")
				{
					
					sb.Append(" AND ( SenderId=@ownerid OR TargetId=@ownerid ) ");
				}else
				{
					sb.Append(" AND (  (SenderId=@ownerid AND TargetId=@targetid) OR (SenderId=@targetid AND TargetId=@ownerid) ) ");
 				}
				SetParameter(cmd.Parameters,"@ownerid",ownerid);
				if(targetid!=null && targetid!="")
					SetParameter(cmd.Parameters,"@targetid",targetid);
			}
			sb.Append("ORDER BY MsgTime DESC");

			cmd.CommandText=sb.ToString();

			using(IDataReader rd=cmd.ExecuteReader())
			{
				while(rd.Read())
				{
					ChatMsgData info=new ChatMsgData();
					info.MessageId=rd.GetInt32(0);
					info.Time=rd.GetDateTime(1);
					info.SenderId=rd.GetString(2);
					info.Sender=rd.GetString(3);
					info.TargetId=rd.GetString(4);
					info.Target=rd.GetString(5);
				 	if(!rd.IsDBNull(7))info.Text=rd.GetString(7);
					if(!rd.IsDBNull(8))info.Html=rd.GetString(8);
					info.Offline=rd.GetInt32(6)==1;

					list.Add(info);

				}
			}

			return (ChatMsgData[])list.ToArray(typeof(ChatMsgData));
		}
		/// <summary>
		/// Uses the same participant rules as LoadInstantMessages, but has no offline or id
		/// conditions; with owner and target both empty, every instant message is deleted.
		/// </summary>
		public void DeleteInstantMessages(string ownerid,string targetid)
		{
 			StringBuilder sb=new StringBuilder();
			OleDbCommand cmd=CreateCommand();
			sb.Append("DELETE FROM ");
			sb.Append(prefix);
			sb.Append("InstantMessage ");
			// WHERE 1=1 lets each optional clause start with AND.
			sb.Append("WHERE 1=1");
			if(ownerid==null || ownerid=="")
			{
				if(targetid==null || targetid=="")
				{
				}else
				{
					sb.Append(" AND ( SenderId=@targetid OR TargetId=@targetid ) ");
					SetParameter(cmd.Parameters,"@targetid",targetid);
				}
			}else
			{
				if(targetid==null || targetid=="")
				{
					
					sb.Append(" AND ( SenderId=@ownerid OR TargetId=@ownerid ) ");
				}else
				{
					sb.Append(" AND (  (SenderId=@ownerid AND TargetId=@targetid) OR (SenderId=@targetid AND TargetId=@ownerid) ) ");
 				}
				SetParameter(cmd.Parameters,"@ownerid",ownerid);
				// targetid is added even when it is empty; a null value becomes a database null
				// through SetParameter.
				SetParameter(cmd.Parameters,"@targetid",targetid);

			}

			cmd.CommandText=sb.ToString();
			cmd.ExecuteNonQuery();
		}
		public SupportDepartment[] LoadDepartments()
		{
			ArrayList depList=new ArrayList();
			OleDbCommand cmd=CreateCommand();
			cmd.CommandText="SELECT DepartmentId,DepartmentName FROM "+prefix+"SupportDepartment";
			using(IDataReader rd=cmd.ExecuteReader())
			{
				while(rd.Read())
				{
					SupportDepartment department=new ZalroRio.SupportDepartment();
					department.DepartmentId=rd.GetInt32(0);
					department.Name=rd.GetString(1);
					depList.Add(department);
				}
			}

			//Load agent list
			cmd.CommandText="SELECT AgentUserId FROM "+prefix+"SupportAgent WHERE DepartmentId=@depid";
			// A typed Integer parameter is created once, and its Value is swapped for each
			// department instead of adding a new parameter.
			OleDbParameter param=new OleDbParameter("@depid",OleDbType.Integer);
			cmd.Parameters.Add(param);
			ArrayList agentlist=new ArrayList();
			foreach(SupportDepartment  depart in depList)
			{
				param.Value=depart.DepartmentId;

				using (IDataReader rd=cmd.ExecuteReader())
				{
					while(rd.Read())
					{
						SupportAgent agent=new SupportAgent();
						agent.UserId=rd.GetString(0);
						agent.Department=depart;
						agentlist.Add(agent);
					}
				}

				// Departments without agents are skipped here, so their Agents property keeps its
				// default value. The list is renewed only after it has been copied into a
				// department, so an empty list simply carries over to the next one.
				if(agentlist.Count==0)continue;
				depart.Agents = (SupportAgent[])agentlist.ToArray(typeof(SupportAgent));
				agentlist=new ArrayList();
			}

			return (SupportDepartment[])depList.ToArray(typeof(SupportDepartment));
		}
		/// <summary>
		/// DepartmentId is not supplied, so the database assigns it; the new id is not read back.
		/// </summary>
		public void AddDepartment(string name)
		{
   			if(name==null)throw new ArgumentNullException("name");
			OleDbCommand cmd=CreateCommand();
			cmd.CommandText="INSERT INTO "+prefix+"SupportDepartment (DepartmentName) VALUES (@name)";
			SetParameter(cmd.Parameters,"@name",name);
			cmd.ExecuteNonQuery();
		}
		/// <summary>
		/// Adds one agent row linking the user to the department.
		/// </summary>
		public void AddAgent(int departmentid,string userid)
		{
   			if(userid==null)throw new ArgumentNullException("userid");
			OleDbCommand cmd=CreateCommand();
			cmd.CommandText="INSERT INTO "+prefix+"SupportAgent (DepartmentId,AgentUserId) VALUES (@depid,@userid)";
			SetParameter(cmd.Parameters,"@depid",departmentid);
			SetParameter(cmd.Parameters,"@userid",userid);

			cmd.ExecuteNonQuery();
		}
		/// <summary>
		/// This statement deletes only from SupportDepartment; the method does not touch
		/// SupportAgent rows.
		/// </summary>
		public void RemoveDepartment(int departmentid)
		{
			OleDbCommand cmd=CreateCommand();
			cmd.CommandText="DELETE FROM "+prefix+"SupportDepartment WHERE DepartmentId=@depid";
			SetParameter(cmd.Parameters,"@depid",departmentid);

			cmd.ExecuteNonQuery();
		}
		/// <summary>
		/// newname is not null-checked; a null becomes a database null through SetParameter.
		/// </summary>
		public void RenameDepartment(int departmentid,string newname)
		{
			OleDbCommand cmd=CreateCommand();
			cmd.CommandText="UPDATE "+prefix+"SupportDepartment SET DepartmentName=@newname WHERE DepartmentId=@depid";
			SetParameter(cmd.Parameters,"@newname",newname);
			SetParameter(cmd.Parameters,"@depid",departmentid);

			cmd.ExecuteNonQuery();
		}
		/// <summary>
		/// Removes the one agent row that matches both the department and the user.
		/// </summary>
		public void RemoveAgent(int departmentid,string userid)
		{
   			if(userid==null)throw new ArgumentNullException("userid");
			OleDbCommand cmd=CreateCommand();
			cmd.CommandText="DELETE FROM "+prefix+"SupportAgent WHERE DepartmentId=@depid AND AgentUserId=@userid";
			SetParameter(cmd.Parameters,"@depid",departmentid);
			SetParameter(cmd.Parameters,"@userid",userid);

			cmd.ExecuteNonQuery();
		}
	
		/// <summary>
		/// Inserts fifteen bracketed columns in one statement. SessionId is left to the database
		/// and read back afterwards as the table's largest id.
		/// </summary>
		public void CreateSession(SupportSession session)
		{
			OleDbCommand cmd=CreateCommand();
			cmd.CommandText="INSERT INTO "+prefix+"SupportSession ([BeginTime], [DepartmentId], [AgentUserId], [CustomerId], [DisplayName], [ActiveTime], [Email], [IPAddress], [Culture], [Platform], [Browser], [AgentRating], [SessionData], [Url],[Referrer]) \r\nVALUES( @BeginTime, @DepartmentId, @AgentUserId, @CustomerId, @DisplayName, @ActiveTime, @Email, @IPAddress, @Culture, @Platform, @Browser, @AgentRating, @SessionData,@Url,@Referrer)";
     		OleDbParameterCollection pcoll=cmd.Parameters;
     		// BeginTime and ActiveTime go through SetParameter's DateTime branch, so they are
     		// stored to the second.
     		SetParameter(pcoll,"@BeginTime",session.BeginTime);
     		SetParameter(pcoll,"@DepartmentId",session.DepartmentId);
     		SetParameter(pcoll,"@AgentUserId",session.AgentUserId);
     		SetParameter(pcoll,"@CustomerId",session.CustomerId);
     		SetParameter(pcoll,"@DisplayName",session.DisplayName);
     		SetParameter(pcoll,"@ActiveTime",session.ActiveTime);
     		SetParameter(pcoll,"@Email",session.Email);
     		SetParameter(pcoll,"@IPAddress",session.IPAddress);
     		SetParameter(pcoll,"@Culture",session.Culture);
     		SetParameter(pcoll,"@Platform",session.Platform);
     		SetParameter(pcoll,"@Browser",session.Browser);
     		SetParameter(pcoll,"@AgentRating",session.AgentRating);
     		SetParameter(pcoll,"@SessionData",session.SessionData);
    		SetParameter(pcoll,"@Url",session.Url);
    		SetParameter(pcoll,"@Referrer",session.Referrer);
   

			cmd.ExecuteNonQuery();
			cmd.CommandText="SELECT Max(SessionId) FROM "+prefix+"SupportSession";
			session.SessionId=System.Convert.ToInt32(cmd.ExecuteScalar());
		}
		/// <summary>
		/// Rewrites every stored column of the session with this SessionId, which is added last to
		/// match the placeholder in the WHERE clause.
		/// </summary>
		public void UpdateSession(SupportSession session)
		{
	    	OleDbCommand cmd=CreateCommand();
	    	cmd.CommandText="UPDATE "+prefix+"SupportSession SET [BeginTime]=@BeginTime, [DepartmentId]=@DepartmentId, [AgentUserId]=@AgentUserId, [CustomerId]=@CustomerId, [DisplayName]=@DisplayName, [ActiveTime]=@ActiveTime, [Email]=@Email, [IPAddress]=@IPAddress, [Culture]=@Culture, [Platform]=@Platform, [Browser]=@Browser, [AgentRating]=@AgentRating, [SessionData]=@SessionData,[Url]=@Url,[Referrer]=@Referrer WHERE SessionId=@SessionId";
            OleDbParameterCollection pcoll=cmd.Parameters;
  		    SetParameter(pcoll,"@BeginTime",session.BeginTime);
     		SetParameter(pcoll,"@DepartmentId",session.DepartmentId);
     		SetParameter(pcoll,"@AgentUserId",session.AgentUserId);
     		SetParameter(pcoll,"@CustomerId",session.CustomerId);
     		SetParameter(pcoll,"@DisplayName",session.DisplayName);
     		SetParameter(pcoll,"@ActiveTime",session.ActiveTime);
     		SetParameter(pcoll,"@Email",session.Email);
     		SetParameter(pcoll,"@IPAddress",session.IPAddress);
     		SetParameter(pcoll,"@Culture",session.Culture);
     		SetParameter(pcoll,"@Platform",session.Platform);
     		SetParameter(pcoll,"@Browser",session.Browser);
     		SetParameter(pcoll,"@AgentRating",session.AgentRating);
     		SetParameter(pcoll,"@SessionData",session.SessionData);
    		SetParameter(pcoll,"@Url",session.Url);
    		SetParameter(pcoll,"@Referrer",session.Referrer);
     		SetParameter(pcoll,"@SessionId",session.SessionId);
   
			cmd.ExecuteNonQuery();
		}
		/// <summary>
		/// Shared reader for all session queries. Columns are looked up by name, so callers can
		/// SELECT * in any column order. Required columns are cast directly. Email, IPAddress,
		/// Culture, Platform and Browser use ToString, which turns a database null into an empty
		/// string, while SessionData, Url and Referrer use as string and become null.
		/// </summary>
		private  SupportSession[] LoadSessions(OleDbCommand cmd)
		{
  			ArrayList list=new ArrayList();
			using(IDataReader rd=cmd.ExecuteReader())
			{
				while(rd.Read())
				{
					SupportSession session=new SupportSession();
					 session.SessionId = (int)rd["SessionId"];
					 session.BeginTime = (DateTime)rd["BeginTime"];
					 session.DepartmentId = (int)rd["DepartmentId"];
					 session.AgentUserId = (string)rd["AgentUserId"];
					 session.CustomerId = (string)rd["CustomerId"];
					 session.DisplayName = (string)rd["DisplayName"];
					 session.ActiveTime = (DateTime)rd["ActiveTime"];
					 session.Email = rd["Email"].ToString();
					 session.IPAddress = rd["IPAddress"].ToString();
					 session.Culture = rd["Culture"].ToString();
					 session.Platform = rd["Platform"].ToString();
					 session.Browser = rd["Browser"].ToString();
					 // Convert.ToInt32 accepts whatever integer type the column holds, where a
					 // direct cast would need the exact boxed type.
					 session.AgentRating = Convert.ToInt32(rd["AgentRating"]);
					 session.SessionData = rd["SessionData"] as string;
					 session.Url = rd["Url"] as string;
					 session.Referrer = rd["Referrer"] as string;
   
					list.Add(session);
 
				}
			}
			
			return (SupportSession[])list.ToArray(typeof(SupportSession));
		}

		/// <summary>
		/// Returns the session only when exactly one row matched, and null otherwise; the id is
		/// passed in as a string parameter.
		/// </summary>
		public SupportSession SelectSession(string sessionid)
		{
			OleDbCommand cmd = CreateCommand();
			cmd.CommandText = "SELECT * FROM " + prefix + "SupportSession WHERE SessionId=@SessionId";
			SetParameter(cmd.Parameters,"@SessionId",sessionid);

			SupportSession[] sessions=LoadSessions(cmd);
			if(sessions.Length==1)return sessions[0];
			return null;

		}

		/// <summary>
		/// Takes the customer's highest SessionId as the latest session; returns null when the
		/// customer has none.
		/// </summary>
		public SupportSession GetLastSession(string customerid)
		{
			OleDbCommand cmd = CreateCommand();
			cmd.CommandText = "SELECT TOP 1 * FROM " + prefix + "SupportSession WHERE CustomerId=@CustomerId ORDER BY SessionId DESC";
			SetParameter(cmd.Parameters,"@CustomerId",customerid);

			SupportSession[] sessions=LoadSessions(cmd);
			if(sessions.Length==1)return sessions[0];
			return null;
		}

		/// <summary>
		/// Counts the customer's sessions with COUNT(*), so a customer with no sessions gives 0.
		/// </summary>
		public int GetCustomerSessionCount(string customerid)
		{
	    	OleDbCommand cmd=CreateCommand();
	    	cmd.CommandText="SELECT COUNT(*) FROM "+prefix+"SupportSession WHERE CustomerId=@CustomerId";
   		    SetParameter(cmd.Parameters,"@CustomerId",customerid);
     		
			return Convert.ToInt32(cmd.ExecuteScalar());
		}
		/// <summary>
		/// Returns all of the customer's sessions, ordered by SessionID ascending, so the oldest
		/// comes first.
		/// </summary>
		public SupportSession[] LoadCustomerSessions(string customerid)
		{
			//Load SupportSession
	    	OleDbCommand cmd=CreateCommand();
	    	cmd.CommandText="SELECT * FROM "+prefix+"SupportSession WHERE CustomerId=@CustomerId ORDER BY SessionID ASC";
   		    SetParameter(cmd.Parameters,"@CustomerId",customerid);
     		
  			return LoadSessions(cmd);


		}
		/// <summary>
		/// Returns all sessions handled by this agent, ordered by SessionID ascending.
		/// </summary>
		public  SupportSession[] LoadAgentSessions(string agentid)
		{

			//Load SupportSession
	    	OleDbCommand cmd=CreateCommand();
	    	cmd.CommandText="SELECT * FROM "+prefix+"SupportSession WHERE AgentUserId=@AgentUserId ORDER BY SessionID ASC";
   		    SetParameter(cmd.Parameters,"@AgentUserId",agentid);
     		
  			return LoadSessions(cmd);
		}

		/// <summary>
		/// Deletes sessions whose BeginTime lies between start and endtime, both inclusive,
		/// narrowed by each optional filter that is non-empty. Agent and department must match
		/// exactly. Customer, email, IP address and culture match anywhere inside their column,
		/// because each is wrapped in % for LIKE, so email "shop" deletes every session whose Email
		/// contains "shop".
		/// </summary>
		public void DeleteAgentSessions(DateTime start,DateTime endtime,string agentid,string departmentid,string customer,string email,string ipaddr,string culture)
		{
	    	OleDbCommand cmd=CreateCommand();
	    	StringBuilder sb=new StringBuilder();
	    	sb.Append("DELETE FROM ").Append(prefix).Append("SupportSession WHERE BeginTime>=@start AND BeginTime<=@endtime");
   		    SetParameter(cmd.Parameters,"@start",start);
   		    SetParameter(cmd.Parameters,"@endtime",endtime);

			// Each clause is appended together with its parameter, which keeps the SQL
			// placeholders and the parameters in the same order.
			if(agentid!=null && agentid!="")
			{
				sb.Append(" AND AgentUserId=@agentid");
   		    	SetParameter(cmd.Parameters,"@agentid",agentid);
			}
			if(departmentid!=null && departmentid!="")
			{
				sb.Append(" AND DepartmentId=@departmentid");
   		    	SetParameter(cmd.Parameters,"@departmentid",departmentid);
			}
			if(customer!=null && customer!="")
			{
				sb.Append(" AND DisplayName LIKE @customer");
   		    	SetParameter(cmd.Parameters,"@customer","%"+customer+"%");
			}
			if(email!=null && email!="")
			{
				sb.Append(" AND Email LIKE @email");
   		    	SetParameter(cmd.Parameters,"@email","%"+email+"%");
			}
			if(ipaddr!=null && ipaddr!="")
			{
				sb.Append(" AND IPAddress LIKE @ipaddr");
   		    	SetParameter(cmd.Parameters,"@ipaddr","%"+ipaddr+"%");
			}
			if(culture!=null && culture!="")
			{
				sb.Append(" AND Culture LIKE @culture");
   		    	SetParameter(cmd.Parameters,"@culture","%"+culture+"%");
			}
     		
			cmd.CommandText=sb.ToString();
  			cmd.ExecuteNonQuery();

		}
    	
    	
    	
   		/// <summary>
   		/// Applies the same filters as DeleteAgentSessions but selects instead of deleting, ordered
   		/// by SessionID ascending. With all optional filters empty, it returns every session whose
   		/// BeginTime falls within the range.
   		/// </summary>
   		public SupportSession[] SearchAgentSessions(DateTime start,DateTime endtime,string agentid,string departmentid,string customer,string email,string ipaddr,string culture)
		{
	    	OleDbCommand cmd=CreateCommand();
	    	StringBuilder sb=new StringBuilder();
	    	sb.Append("SELECT * FROM ").Append(prefix).Append("SupportSession WHERE BeginTime>=@start AND BeginTime<=@endtime");
   		    SetParameter(cmd.Parameters,"@start",start);
   		    SetParameter(cmd.Parameters,"@endtime",endtime);

			if(agentid!=null && agentid!="")
			{
				sb.Append(" AND AgentUserId=@agentid");
   		    	SetParameter(cmd.Parameters,"@agentid",agentid);
			}
			if(departmentid!=null && departmentid!="")
			{
				sb.Append(" AND DepartmentId=@departmentid");
   		    	SetParameter(cmd.Parameters,"@departmentid",departmentid);
			}
			if(customer!=null && customer!="")
			{
				sb.Append(" AND DisplayName LIKE @customer");
   		    	SetParameter(cmd.Parameters,"@customer","%"+customer+"%");
			}
			if(email!=null && email!="")
			{
				sb.Append(" AND Email LIKE @email");
   		    	SetParameter(cmd.Parameters,"@email","%"+email+"%");
			}
			if(ipaddr!=null && ipaddr!="")
			{
				sb.Append(" AND IPAddress LIKE @ipaddr");
   		    	SetParameter(cmd.Parameters,"@ipaddr","%"+ipaddr+"%");
			}
			if(culture!=null && culture!="")
			{
				sb.Append(" AND Culture LIKE @culture");
   		    	SetParameter(cmd.Parameters,"@culture","%"+culture+"%");
			}
			sb.Append(" ORDER BY SessionID ASC");
     		
			cmd.CommandText=sb.ToString();
  			return LoadSessions(cmd);
		}
		/// <summary>
		/// Overwrites every field of the feedback with this FeedbackId, which is added last to
		/// match its placeholder in the WHERE clause.
		/// </summary>
		public void UpdateFeedback(SupportFeedback feedback)
		{
	    	OleDbCommand cmd=CreateCommand();
	    	cmd.CommandText="UPDATE "+prefix+"SupportFeedback SET FbTime=@FbTime,CustomerId=@CustomerId,Name=@Name,DisplayName=@DisplayName,Email=@Email,Title=@Title,Content=@Content,Comment=@Comment,CommentBy=@CommentBy WHERE FeedbackId=@FeedbackId";

            OleDbParameterCollection pcoll=cmd.Parameters;
  		    SetParameter(pcoll,"@FbTime",feedback.FbTime);
     		SetParameter(pcoll,"@CustomerId",feedback.CustomerId);
     		SetParameter(pcoll,"@Name",feedback.Name);
     		SetParameter(pcoll,"@DisplayName",feedback.DisplayName);
     		SetParameter(pcoll,"@Email",feedback.Email);
     		SetParameter(pcoll,"@Title",feedback.Title);
     		SetParameter(pcoll,"@Content",feedback.Content);
     		SetParameter(pcoll,"@Comment",feedback.Comment);
     		SetParameter(pcoll,"@CommentBy",feedback.CommentBy);
   		    SetParameter(pcoll,"@FeedbackId",feedback.FeedbackId);
   
			cmd.ExecuteNonQuery();


		}
		/// <summary>
		/// FeedbackId is left to the database and, unlike a session id, is not read back into the
		/// object.
		/// </summary>
		public void AddFeedback(SupportFeedback feedback)
		{
	    	OleDbCommand cmd=CreateCommand();
	    	cmd.CommandText="INSERT INTO "+prefix+"SupportFeedback (FbTime,CustomerId,Name,DisplayName,Email,Title,Content,Comment,CommentBy) VALUES (@FbTime,@CustomerId,@Name,@DisplayName,@Email,@Title,@Content,@Comment,@CommentBy)";

            OleDbParameterCollection pcoll=cmd.Parameters;
  		    SetParameter(pcoll,"@FbTime",feedback.FbTime);
     		SetParameter(pcoll,"@CustomerId",feedback.CustomerId);
     		SetParameter(pcoll,"@Name",feedback.Name);
     		SetParameter(pcoll,"@DisplayName",feedback.DisplayName);
     		SetParameter(pcoll,"@Email",feedback.Email);
     		SetParameter(pcoll,"@Title",feedback.Title);
     		SetParameter(pcoll,"@Content",feedback.Content);
     		SetParameter(pcoll,"@Comment",feedback.Comment);
     		SetParameter(pcoll,"@CommentBy",feedback.CommentBy);
   
			cmd.ExecuteNonQuery();


		}
		/// <summary>
		/// With history false, only feedback with no CommentBy is returned.
		/// </summary>
		public  SupportFeedback[] LoadFeedbacks(bool history)
		{
   			OleDbCommand cmd=CreateCommand();
   			// With history true, no WHERE clause is added, so all feedback is returned in
   			// FeedbackId order.
   			cmd.CommandText="SELECT * FROM "+prefix+"SupportFeedback "+(history?"":"WHERE CommentBy IS NULL")+" ORDER BY FeedbackId ASC";

  			ArrayList list=new ArrayList();
			using(IDataReader rd=cmd.ExecuteReader())
			{
				while(rd.Read())
				{
					 SupportFeedback feedback=new SupportFeedback();
					 feedback.FeedbackId = (int)rd["FeedbackId"];
					 feedback.FbTime = (DateTime)rd["FbTime"];
					 // Name, DisplayName, Title and Content are cast directly. CustomerId, Comment
					 // and CommentBy become null when the column is null, and Email becomes an
					 // empty string.
					 feedback.Name = (string)rd["Name"];
					 feedback.DisplayName = (string)rd["DisplayName"];
					 feedback.CustomerId = rd["CustomerId"] as string;
					 feedback.Email = rd["Email"].ToString();
					 feedback.Title = (string)rd["Title"];
					 feedback.Content = (string)rd["Content"];
				 	 feedback.Comment = rd["Comment"] as string;
					 feedback.CommentBy = rd["CommentBy"] as string;
   
					list.Add(feedback);
 
				}
			}
			
			return (SupportFeedback[])list.ToArray(typeof(SupportFeedback));


		}
		/// <summary>
		/// Returns null when no feedback has this id; otherwise the fields are mapped the same way
		/// as in LoadFeedbacks.
		/// </summary>
		public  SupportFeedback LoadFeedback(int feedbackid)
		{
  			OleDbCommand cmd=CreateCommand();
   			cmd.CommandText="SELECT * FROM "+prefix+"SupportFeedback WHERE FeedbackId=@FeedbackId";

  			
			SetParameter(cmd.Parameters,"@FeedbackId",feedbackid);
 
			using(IDataReader rd=cmd.ExecuteReader())
			{
				if(rd.Read())
				{
					 SupportFeedback feedback=new SupportFeedback();
					 feedback.FeedbackId = (int)rd["FeedbackId"];
					 feedback.FbTime = (DateTime)rd["FbTime"];
					 feedback.Name = (string)rd["Name"];
					 feedback.DisplayName = (string)rd["DisplayName"];
					 feedback.CustomerId = rd["CustomerId"] as string;
					 feedback.Email = rd["Email"].ToString();
					 feedback.Title = (string)rd["Title"];
					 feedback.Content = (string)rd["Content"];
				 	 feedback.Comment = rd["Comment"] as string;
					 feedback.CommentBy = rd["CommentBy"] as string;
   
					return feedback;
 
				}
			}
			
			return null;

		}
		/// <summary>
		/// Deletes the single feedback row with this id; a missing id changes nothing.
		/// </summary>
		public void DeleteFeedback(int feedbackid)
		{
            OleDbCommand cmd = CreateCommand();
			cmd.CommandText = "DELETE FROM "+prefix+"SupportFeedback WHERE FeedbackId=@FeedbackId";
			SetParameter(cmd.Parameters, "@FeedbackId", feedbackid);

            cmd.ExecuteNonQuery();
		}
		/// <summary>
		/// Writes one support chat line tied to session.SessionId, so the session must already have
		/// its id from CreateSession. target may be null, and null text or html is stored as a
		/// database null through SetParameter.
		/// </summary>
		public void LogSupportMessage(ChatPlace place, SupportSession session,string type,ChatIdentity sender, ChatIdentity target, string text, string html)
		{
 			OleDbCommand cmd=CreateCommand();
			cmd.CommandText = "INSERT INTO "+prefix+"SupportMessage (MsgTime,SessionId,MsgType,Sender,SenderId,Target,TargetId,[Text],Html) VALUES (@time,@sessionid,@msgtype,@sender,@senderid,@target,@targetid,@text,@html)";
			OleDbParameterCollection pcoll=cmd.Parameters;
			SetParameter(pcoll,"@time",DateTime.Now);
			SetParameter(pcoll,"@sessionid",session.SessionId);
			SetParameter(pcoll,"@msgtype",type);
			SetParameter(pcoll,"@sender",sender.DisplayName);
			SetParameter(pcoll,"@senderid",sender.UniqueId);
			SetParameter(pcoll,"@target",target==null?(object)DBNull.Value:target.DisplayName);
			SetParameter(pcoll,"@targetid",target==null?(object)DBNull.Value:target.UniqueId);
 			SetParameter(pcoll,"@text",text);
			SetParameter(pcoll,"@html",html);
			cmd.ExecuteNonQuery();
		}
       	/// <summary>
       	/// The query reads messages oldest first by MessageID, and the reverse below makes the
       	/// returned array run newest to oldest.
       	/// </summary>
       	public ChatMsgData[] LoadSessionMessages(int sessionid)
       	{
 			ArrayList list=new ArrayList();
			OleDbCommand cmd=CreateCommand();
			cmd.CommandText="SELECT MessageId,MsgTime,SenderId,Sender,TargetId,Target,[Text],Html FROM "+prefix+"SupportMessage WHERE SessionId=@SessionId ORDER BY MessageID ASC";
			SetParameter(cmd.Parameters,"@SessionId",sessionid);

			using(IDataReader rd=cmd.ExecuteReader())
			{
				while(rd.Read())
				{
					ChatMsgData info=new ChatMsgData();
					info.MessageId=rd.GetInt32(0);
					info.Time=rd.GetDateTime(1);
					info.SenderId=rd.GetString(2);
					info.Sender=rd.GetString(3);
					if(!rd.IsDBNull(4))info.TargetId=rd.GetString(4);
					 	
					if(!rd.IsDBNull(5))info.Target=rd.GetString(5);
					 	
					if(!rd.IsDBNull(6))info.Text=rd.GetString(6);
					if(!rd.IsDBNull(7))info.Html=rd.GetString(7);
 

					list.Add(info);

				}
			}
			list.Reverse();

			return (ChatMsgData[])list.ToArray(typeof(ChatMsgData));
       	}
		/// <summary>
		/// Returns null both when the customer has no row and when the stored CustomerData is null.
		/// </summary>
		public virtual string GetCustomerData(string userid)
		{
			if(userid==null)throw new ArgumentNullException("userid");
 			OleDbCommand cmd=CreateCommand();
			cmd.CommandText="SELECT CustomerData FROM "+prefix+"SupportCustomer WHERE CustomerId=@userid";
			SetParameter(cmd.Parameters,"@userid",userid);
			using(IDataReader rd=cmd.ExecuteReader())
			{
				if(rd.Read())
				{
					if(rd.IsDBNull(0))return null;
					return rd.GetString(0);
				}
			}
			return null;

		}
		/// <summary>
		/// A null value deletes the customer's row; any other value is upserted with an UPDATE and,
		/// when no row matched, an INSERT.
		/// </summary>
		public virtual void SetCustomerData(string userid,string value)
		{
			if(userid==null)throw new ArgumentNullException("userid");
			OleDbCommand cmd=CreateCommand();
			if(value==null)
			{
				// Parameters are added before CommandText is set, in the order of each statement's
				// placeholders; the INSERT lists CustomerData first so it can reuse them.
				SetParameter(cmd.Parameters,"@userid",userid);
				cmd.CommandText = "DELETE FROM "+prefix+"SupportCustomer WHERE CustomerId=@userid";
 				cmd.ExecuteNonQuery();
			}else
			{
				SetParameter(cmd.Parameters,"@value",value);
				SetParameter(cmd.Parameters,"@userid",userid);
 				cmd.CommandText = "UPDATE "+prefix+"SupportCustomer SET CustomerData=@value WHERE CustomerId=@userid";
 				int countupdated= cmd.ExecuteNonQuery();
				if(countupdated==0)
				{
 					cmd.CommandText = "INSERT INTO "+prefix+"SupportCustomer (CustomerData,CustomerId) VALUES (@value,@userid)";
					cmd.ExecuteNonQuery();
				}
			}

		}
		
		/// <summary>
		/// Computes one cutoff, the local time now minus days, and reuses it for all three tables
		/// so they are trimmed at the same instant. With days 30, every message stamped more than
		/// 30 days before the call is removed; with days 0, everything older than now is removed.
		/// </summary>
		public void DeleteMessagesBeforeDays(int days)
		{
			 DateTime dtBefore=DateTime.Now.AddDays(-days);

			OleDbCommand cmd = CreateCommand();
			SetParameter(cmd.Parameters, "@date", dtBefore);

			cmd.CommandText = "DELETE FROM "+prefix+"SupportMessage WHERE MsgTime<@date";
			cmd.ExecuteNonQuery();

			cmd.CommandText = "DELETE FROM "+prefix+"InstantMessage WHERE MsgTime<@date";
			cmd.ExecuteNonQuery();

			cmd.CommandText = "DELETE FROM "+prefix+"LogMessage WHERE MsgTime<@date";
			cmd.ExecuteNonQuery();
		}
		
		
		/// <summary>
		/// Pages through one message table chosen by location: messenger reads InstantMessage,
		/// support reads SupportMessage, and any other value reads LogMessage filtered by that
		/// location and, when given, by placename. A first query collects all matching ids to set
		/// totalcount, and a second query loads only the page's rows by id. A null location returns
		/// an empty array with totalcount 0.
		/// </summary>
		public  ChatMsgData[] GetMessages(string location, string placename, int pagesize, int pageindex, out int totalcount)
		{
			if(location==null)
			{
				totalcount=0;
				return new ChatMsgData[0];
			}
				
			// Lower-casing makes the table choice case-insensitive, and the lowered value is also
			// what gets compared with the Location column of LogMessage.
			location=location.ToLower();
			string tablename;
			if(location=="messenger")
			{
				tablename="InstantMessage";
				// InstantMessage and SupportMessage are not filtered by location or place, so both
				// filters are cleared.
				location=null;
				placename=null;
			}else if(location=="support")
			{
				tablename="SupportMessage";
				location=null;
				placename=null;
			}else
			{
				tablename="LogMessage";
			}
			OleDbCommand cmd=CreateCommand();
			cmd.CommandText="SELECT MessageId FROM "+prefix+tablename;

			StringBuilder sb=new StringBuilder();
			sb.Append("SELECT MessageId FROM ").Append(prefix).Append(tablename);

			ArrayList conlist=new ArrayList();

			if(location!=null)
			{
				SetParameter(cmd.Parameters,"@location",location);
				conlist.Add("Location=@location");
			}
			
			if(placename!=null)
			{
				SetParameter(cmd.Parameters,"@placename",placename);
				conlist.Add("Place=@placename");
			}
				
			// The first condition gets WHERE and each further one gets AND; a location and a place
			// give WHERE Location=@location AND Place=@placename.
			if(conlist.Count>0)
			{
				for(int i=0;i<conlist.Count;i++)
				{
					if(i==0)
					{
						sb.Append(" WHERE ");
					}else
					{
						sb.Append(" AND ");
					}
					sb.Append(conlist[i]);
				}
			}
				
			
			
			
			ArrayList idlist=new ArrayList();
			cmd.CommandText=sb.ToString();
			using(IDataReader rd=cmd.ExecuteReader())
			{
				while(rd.Read())
					idlist.Add(rd.GetInt32(0));
			}
			// totalcount is the number of all matching messages, not just those on this page.
			totalcount=idlist.Count;
			
			sb=new StringBuilder();
			sb.Append("SELECT * FROM ").Append(prefix).Append(tablename);
			sb.Append(" WHERE MessageId IN (");
			// The page is a slice of idlist, in the order the first query returned the ids. With
			// pagesize 10 and pageindex 2, indices 20 to 29 are taken, or fewer if the list ends
			// first; a pageindex past the end takes none.
			int beginindex=pageindex*pagesize;
			int endindex=beginindex+pagesize;
			for(int i=beginindex;i<endindex && i<idlist.Count;i++)
			{
				sb.Append(idlist[i]).Append(",");
			}
			// Every id is followed by a comma, so a trailing 0 closes the list. For an empty page
			// the clause becomes IN (0), which matches no row when no message has id 0.
			sb.Append("0)");
			
			ArrayList list=new ArrayList();
			cmd.CommandText=sb.ToString();
			using(OleDbDataReader rd=cmd.ExecuteReader())
			{
				#region safe read
				// SafeGetOrdinal gives -1 for a column the chosen table lacks, so Location, Place
				// and Whisper are read only where they exist.
				int locIndex=SafeGetOrdinal(rd,"Location");
				int placeIndex=SafeGetOrdinal(rd,"Place");
				int whisperIndex=SafeGetOrdinal(rd,"Whisper");

				#endregion
				
				while(rd.Read())
				{
					ChatMsgData cm=new ChatMsgData();
					cm.MessageId=rd.GetInt32(0);
					// Convert.ToString turns database nulls into empty strings, so these fields
					// are never null here, unlike in the other message loaders.
					cm.Text=Convert.ToString(rd["Text"]);
					cm.Html=Convert.ToString(rd["Html"]);
					cm.Sender=Convert.ToString(rd["Sender"]);
					cm.SenderId=Convert.ToString(rd["SenderId"]);
					cm.Target=Convert.ToString(rd["Target"]);
					cm.TargetId=Convert.ToString(rd["TargetId"]);
					cm.Time=Convert.ToDateTime(rd["MsgTime"]);
					if(locIndex!=-1)cm.Location=rd.GetString(locIndex);
					if(placeIndex!=-1)cm.PlaceName=rd.GetString(placeIndex);
					// Any nonzero whisper value counts as true here, where
					// LoadChannelHistoryMessages tests for exactly 1.
					if(whisperIndex!=-1)cm.Whisper=rd.GetInt32(whisperIndex)!=0;
					list.Add(cm);
				}
			}

			
			return (ChatMsgData[])list.ToArray(typeof(ChatMsgData));
			
		}
        /// <summary>
        /// Returns the column's index, or -1 when GetOrdinal throws because the reader has no
        /// column with that name.
        /// </summary>
        static int SafeGetOrdinal(OleDbDataReader reader,string name)
        {
        	try
        	{
        		return reader.GetOrdinal(name);
        	}catch{return -1;}
        }
       
	}
}
