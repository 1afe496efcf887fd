/*
 * Stores and reads the chat application's data in SQL Server: settings, user and portal records,
 * lobbies, rules, chat, instant and support message logs, support departments, agents, sessions,
 * feedback and customer data. The constructor opens one connection, every command made through
 * CreateCommand shares it, and Dispose closes it. Each table name is the object prefix given at
 * construction followed by a fixed suffix. Values are bound through SetParameter, which picks a
 * SQL type and size from the CLR value and turns null into DBNull. Most saves run an UPDATE first
 * and fall back to an INSERT when no row changed. Reads copy reader columns onto the application's
 * objects.
 */
using System;
using System.Text;
using System.Data.SqlClient;
using System.Collections;

namespace ZalroRio
{
	/// <summary>
	/// Implements the IAppDataProvider members as direct SQL against one SQL Server database; the
	/// SkipEvent check in LogEvent comes from BaseDataProvider.
	/// </summary>
	public class SqlServerDataProvider : BaseDataProvider,IAppDataProvider
	{
		/// <summary>
		/// The single connection every command uses. Each reader is closed by a using block before
		/// the next command runs, because a connection normally allows only one open reader at a
		/// time.
		/// </summary>
		private SqlConnection conn;
		/// <summary>
		/// Prepended as-is to every table name, so the same database can hold several sets of
		/// tables, for example a prefix of "Chat_" gives "Chat_Settings".
		/// </summary>
		private string prefix;
		private AppPortal _portal;
		
		/// <summary>
		/// Opens the connection at once, so a bad connection string or an unreachable server throws
		/// here and no provider is created.
		/// </summary>
		public SqlServerDataProvider(AppPortal portal, string connectionstring,string objectprefix)
		{
			_portal = portal;
			this.prefix = objectprefix;
			this.conn = new SqlConnection(connectionstring);
			this.conn.Open();
		}
		public AppPortal Portal
		{
			get
			{
				return _portal;
			}
		}
		/// <summary>
		/// Closing the connection ends the provider; any command made after this fails when it
		/// runs.
		/// </summary>
		public void Dispose()
		{
			this.conn.Dispose();
		}
	
		#region utility functions
		/// <summary>
		/// Gives a fresh command bound to the shared connection; callers set the text and
		/// parameters and run it themselves.
		/// </summary>
		public SqlCommand CreateCommand()
		{
			SqlCommand cmd = new SqlCommand();
		    cmd.Connection = conn;
			return cmd;
		}

		/// <summary>
		/// Adds one named parameter, choosing the SQL type from the value. A null collection throws
		/// ArgumentNullException; a null or DBNull value is bound as an NVarChar(50) null.
		/// </summary>
		private void SetParameter(SqlParameterCollection pcoll, string pname, object obj)
		{
			if(pcoll == null) throw new ArgumentNullException("pcoll");
			// Null and DBNull are treated alike, so callers may pass either to store SQL NULL.
			if(obj == null || Convert.IsDBNull(obj))
			{
				pcoll.Add(pname,System.Data.SqlDbType.NVarChar,50).Value = System.DBNull.Value;
			}
			else if(obj is string)
			{
				// Strings are bound with a declared size rounded up to a fixed tier: up to 100
				// chars gives NVarChar(100), 101 to 500 gives 500, 501 to 1000 gives 1000, 1001 to
				// 4000 gives 4000, and over 4000 gives NText. For example, a 300-character string
				// becomes NVarChar(500).
				int length = obj.ToString().Length;
				if(length > 4000)
				{
					pcoll.Add(pname, System.Data.SqlDbType.NText).Value = obj;
				}
				else if(length > 1000)
				{
					pcoll.Add(pname, System.Data.SqlDbType.NVarChar, 4000).Value = obj;
				}
				else if(length > 500)
				{
					pcoll.Add(pname, System.Data.SqlDbType.NVarChar, 1000).Value = obj;
				}
				else if(length > 100)
				{
					pcoll.Add(pname, System.Data.SqlDbType.NVarChar, 500).Value = obj;
				}
				else
				{
					pcoll.Add(pname, System.Data.SqlDbType.NVarChar, 100).Value = obj;
				}
			}
			else 
			{
				// Byte arrays longer than 8000 bytes are bound as Binary with no size. Shorter
				// arrays fall through to the general Add and get an inferred type.
				if(obj is byte[])
				{
					byte[] binobj = (byte[])obj;
					if(binobj.Length > 8000)
					{
						pcoll.Add(pname, System.Data.SqlDbType.Binary).Value = binobj;
						return;
					}
				}
				else if(obj is System.Data.SqlClient.SqlParameter)
				{
					System.Data.SqlClient.SqlParameter param = (System.Data.SqlClient.SqlParameter)obj;
					pcoll.Add(param);
					return;
				}
				// Numbers, booleans, dates and short byte arrays get their SQL type inferred from
				// the CLR type by the Add(name, value) overload.
				pcoll.Add(pname, obj);
			}

		}
		#endregion

		#region for settings
		/// <summary>
		/// Returns the stored text for a setting name, or null when no row matches. A null name
		/// throws.
		/// </summary>
		public string LoadSetting(string name)
		{
			if(name == null) throw new ArgumentNullException("name");
			SqlCommand cmd = this.CreateCommand();
			cmd.CommandText = "SELECT SettingData FROM " + prefix + "Settings WHERE SettingName=@Name";
			SetParameter(cmd.Parameters, "@Name", name);
			using(SqlDataReader rdr = cmd.ExecuteReader())
			{
				if(rdr.Read())return rdr.GetString(0);
			}
			return null;
		}
		/// <summary>
		/// Writes a setting as an upsert. A null data value deletes the row instead, so loading it
		/// afterwards returns null.
		/// </summary>
		public void SaveSetting(string name,string data)
		{
			if(name == null) throw new ArgumentNullException("name");
			SqlCommand cmd = this.CreateCommand();
			SetParameter(cmd.Parameters, "@Name", name);
			// Only @Name is bound on this path, since the DELETE needs nothing else.
			if(data == null)
			{
				cmd.CommandText = "DELETE " + prefix + "Settings WHERE SettingName=@Name";
				cmd.ExecuteNonQuery();
			}
			else
			{
				cmd.CommandText = "UPDATE " + prefix + "Settings SET SettingData=@Data WHERE SettingName=@Name";
				SetParameter(cmd.Parameters, "@Data", data);
				// When the UPDATE touched zero rows the name is new, so the same command, which
				// already holds @Name and @Data, is reused for the INSERT.
				int records = cmd.ExecuteNonQuery();
				if(records == 0)
				{
					cmd.CommandText = "INSERT INTO " + prefix + "Settings (SettingName,SettingData) VALUES (@Name,@Data)";
					cmd.ExecuteNonQuery();
				}
			}
		}
		#endregion
		#region for Users
		/// <summary>
		/// Builds a user record that starts with IsStored false. Unregistered users are returned
		/// that way without querying the database.
		/// </summary>
		public IChatUserInfo GetUserInfo(string userid)
		{
			AppUserInfo info = new AppUserInfo(userid);
			info.IsStored = false;
			// Registration is checked through ChatProvider for this provider's portal before any
			// SQL runs.
			if(!ChatProvider.GetInstance(Portal).IsRegisteredUser(userid))
				return info;
			
			SqlCommand cmd = this.CreateCommand();

			cmd.CommandText = "SELECT DisplayName,Description,ServerProperties,PublicProperties,PrivateProperties,BuildinContacts,BuildinIgnores FROM " + prefix + "User WHERE UserId=@userid";
			SetParameter(cmd.Parameters, "@userid", userid);
			using(SqlDataReader rdr = cmd.ExecuteReader())
			{
				// Only a matching row sets IsStored true. A registered user with no row comes back
				// with just the id and IsStored false, and each DBNull column becomes null.
				if(rdr.Read())
				{
					info.DisplayName = rdr.IsDBNull(0) ? null:rdr.GetString(0);
					info.Description = rdr.IsDBNull(1) ? null:rdr.GetString(1);
					info.ServerProperties = rdr.IsDBNull(2) ? null:rdr.GetString(2);
					info.PublicProperties = rdr.IsDBNull(3) ? null:rdr.GetString(3);
					info.PrivateProperties = rdr.IsDBNull(4) ? null:rdr.GetString(4);
					info.BuildinContacts = rdr.IsDBNull(5) ? null:rdr.GetString(5);
					info.BuildinIgnores = rdr.IsDBNull(6) ? null:rdr.GetString(6);
					info.IsStored = true;
				}
			}
			return info;
		}
		/// <summary>
		/// Upserts a registered user's row and then marks the object as stored; calls for
		/// unregistered users do nothing. The argument must be an AppUserInfo, or the cast throws
		/// InvalidCastException.
		/// </summary>
		public void UpdateUserInfo(IChatUserInfo chatinfo)
		{
			AppUserInfo info = (AppUserInfo)chatinfo;
			if(!ChatProvider.GetInstance(Portal).IsRegisteredUser(info.UserId))
				return;

			SqlCommand cmd = this.CreateCommand();

			// The trailing SELECT @@ROWCOUNT returns the UPDATE's affected-row count as a scalar,
			// so one round trip tells whether the row exists.
			cmd.CommandText = "UPDATE " + prefix + "User SET DisplayName=@name,Description=@desc,ServerProperties=@server,PublicProperties=@public,PrivateProperties=@private,BuildinContacts=@contacts,BuildinIgnores=@ignores WHERE UserId=@userid SELECT @@ROWCOUNT";
			SqlParameterCollection coll = cmd.Parameters;
	
			SetParameter(coll,"@userid" , info.UserId);
			SetParameter(coll,"@name" , info.DisplayName);
			SetParameter(coll,"@desc" , info.Description);
			SetParameter(coll,"@server" , info.ServerProperties);
			SetParameter(coll,"@public" , info.PublicProperties);
			SetParameter(coll,"@private" , info.PrivateProperties);
			SetParameter(coll,"@contacts" , info.BuildinContacts);
			SetParameter(coll,"@ignores" , info.BuildinIgnores);

			// Zero means no row had this UserId, so the INSERT runs with the parameters already
			// bound.
			int records = Convert.ToInt32(cmd.ExecuteScalar());
			if(records == 0)
			{
				cmd.CommandText = "INSERT INTO " + prefix + "USER (UserId,DisplayName,Description,ServerProperties,PublicProperties,PrivateProperties,BuildinContacts,BuildinIgnores) VALUES (@userid,@name,@desc,@server,@public,@private,@contacts,@ignores)";
				cmd.ExecuteNonQuery();
			}
			// Set after either path, so the object reports stored whether it was updated or
			// inserted.
			info.IsStored = true;
		}
		#endregion
		#region for portals
		/// <summary>
		/// Always returns an info object for the name. Properties is filled only when a row exists
		/// and is non-null; otherwise it keeps the object's default.
		/// </summary>
		public IChatPortalInfo GetPortalInfo(string portalname)
		{
			AppPortalInfo info = new AppPortalInfo(portalname);
			
			SqlCommand cmd = this.CreateCommand();

			cmd.CommandText = "SELECT Properties FROM " + prefix + "Portal WHERE PortalName=@portalname";
			SetParameter(cmd.Parameters, "@portalname", portalname);
			using(SqlDataReader rdr = cmd.ExecuteReader())
			{
				if(rdr.Read())
				{
					info.Properties = rdr.IsDBNull(0) ? null:rdr.GetString(0);
				}
			}

			return info;
		}
		public void UpdatePortalInfo(IChatPortalInfo portalinfo)
		{
			AppPortalInfo info = (AppPortalInfo)portalinfo;
						
			SqlCommand cmd = this.CreateCommand();
			cmd.CommandText = "UPDATE " + prefix + "Portal SET Properties=@props WHERE PortalName=@portalname SELECT @@ROWCOUNT";
			SqlParameterCollection coll = cmd.Parameters;
	
			SetParameter(coll,"@portalname" , info.PortalName);
			SetParameter(coll,"@props" , info.Properties);
			int records = Convert.ToInt32(cmd.ExecuteScalar());
			if(records == 0)
			{
				cmd.CommandText = "INSERT INTO " + prefix + "Portal (PortalName,Properties) VALUES (@portalname,@props)";
				cmd.ExecuteNonQuery();
			}
		}
		#endregion
		#region for lobbies
		/// <summary>
		/// Reads every lobby into AppLobby objects and returns them as an IChatLobby array, empty
		/// when the table has no rows.
		/// </summary>
		public IChatLobby[] GetLobbies()
		{
			ArrayList lobbylist = new ArrayList();

			SqlCommand cmd = this.CreateCommand();
			// Lobbies come back ordered by SortIndex, with LobbyId breaking ties. For example,
			// lobbies (id 5, sort 1), (id 2, sort 1) and (id 9, sort 0) come back as 9, 2, 5.
			cmd.CommandText = "SELECT LobbyId,Title,Topic,Announcement,MaxOnlineCount,Locked,AllowAnonymous,Password,Description,Integration,ManagerList,MaxIdleMinute,AutoAwayMinute,HistoryCount,HistoryDay,SortIndex FROM " + prefix + "Lobby ORDER BY SortIndex ASC,LobbyId ASC";
			using(SqlDataReader rdr = cmd.ExecuteReader())
			{
				while(rdr.Read())
				{
					AppLobby lobby = new AppLobby();
					lobby.LobbyId = rdr.GetInt32(0);
					// String, int and bit columns are read with typed getters and no DBNull check,
					// so every one of these columns must be non-null or the read throws.
					lobby.Title = rdr.GetString(1);
					lobby.Topic = rdr.GetString(2);
					lobby.Announcement = rdr.GetString(3);
					lobby.MaxOnlineCount = rdr.GetInt32(4);
					lobby.Locked = rdr.GetBoolean(5);
					lobby.AllowAnonymous = rdr.GetBoolean(6);
					lobby.Password = rdr.GetString(7);
					lobby.Description = rdr.GetString(8);
					lobby.Integration = rdr.GetString(9);
					lobby.ManagerList = rdr.GetString(10);
					lobby.MaxIdleMinute = rdr.GetInt32(11);
					lobby.AutoAwayMinute = rdr.GetInt32(12);
					lobby.HistoryCount = rdr.GetInt32(13);
					lobby.HistoryDay = rdr.GetInt32(14);
					lobby.SortIndex = rdr.GetInt32(15);
					lobbylist.Add(lobby);
				}
			}
						
			// ToArray with the interface type builds a typed IChatLobby[] from the untyped list.
			return (IChatLobby[])lobbylist.ToArray(typeof(IChatLobby));
		}
		/// <summary>
		/// Returns the lobby with this id, or null when no row matches. It uses the same column
		/// layout as GetLobbies.
		/// </summary>
		public IChatLobby GetLobby(int lobbyid)
		{
			SqlCommand cmd = this.CreateCommand();

			cmd.CommandText = "SELECT LobbyId,Title,Topic,Announcement,MaxOnlineCount,Locked,AllowAnonymous,Password,Description,Integration,ManagerList,MaxIdleMinute,AutoAwayMinute,HistoryCount,HistoryDay,SortIndex FROM " + prefix + "Lobby WHERE LobbyId=@lobbyid";
			SetParameter(cmd.Parameters, "@lobbyid", lobbyid);
			using(SqlDataReader rdr = cmd.ExecuteReader())
			{
				if(!rdr.Read()) return null;
				AppLobby lobby = new AppLobby();
				// The id is taken from the argument rather than column 0, which holds the same
				// value because of the WHERE clause.
				lobby.LobbyId = lobbyid;
				lobby.Title = rdr.GetString(1);
				lobby.Topic = rdr.GetString(2);
				lobby.Announcement = rdr.GetString(3);
				lobby.MaxOnlineCount = rdr.GetInt32(4);
				lobby.Locked = rdr.GetBoolean(5);
				lobby.AllowAnonymous = rdr.GetBoolean(6);
				lobby.Password = rdr.GetString(7);
				lobby.Description = rdr.GetString(8);
				lobby.Integration = rdr.GetString(9);
				lobby.ManagerList = rdr.GetString(10);
				lobby.MaxIdleMinute = rdr.GetInt32(11);
				lobby.AutoAwayMinute = rdr.GetInt32(12);
				lobby.HistoryCount = rdr.GetInt32(13);
				lobby.HistoryDay = rdr.GetInt32(14);
				lobby.SortIndex = rdr.GetInt32(15);
				return lobby;
			}
		}
		/// <summary>
		/// Inserts a lobby without its id and then writes the new id back into the passed object.
		/// The argument must be an AppLobby.
		/// </summary>
		public void CreateLobby(IChatLobby ilobby)
		{
			AppLobby lobby = (AppLobby)ilobby;

			SqlCommand cmd = this.CreateCommand();
			// Password is bracketed in the column list, as it is in UpdateLobby.
			cmd.CommandText = "INSERT INTO " + prefix + "Lobby (Title,Topic,Announcement,MaxOnlineCount,Locked,AllowAnonymous,[Password],Description,Integration,ManagerList,MaxIdleMinute,AutoAwayMinute,HistoryDay,HistoryCount,SortIndex) VALUES (@title,@topic,@announce,@maxonline,@locked,@anony,@pwd,@description,@integration,@managerlist,@maxidle,@autoaway,@hisday,@hiscount,@sort)";
			SqlParameterCollection coll = cmd.Parameters;
	
			SetParameter(coll,"@title" , lobby.Title);
			SetParameter(coll,"@topic" , lobby.Topic);
			SetParameter(coll,"@announce" , lobby.Announcement);
			SetParameter(coll,"@maxonline" , lobby.MaxOnlineCount);
			SetParameter(coll,"@locked" , lobby.Locked);
			SetParameter(coll,"@anony" , lobby.AllowAnonymous);
			SetParameter(coll,"@pwd" , lobby.Password);
			SetParameter(coll,"@description" , lobby.Description);
			SetParameter(coll,"@integration" , lobby.Integration);
			SetParameter(coll, "@managerlist", lobby.ManagerList);
			SetParameter(coll,"@maxidle" , lobby.MaxIdleMinute);
			SetParameter(coll,"@autoaway" , lobby.AutoAwayMinute);
			SetParameter(coll, "@hisday", lobby.HistoryDay);
			SetParameter(coll, "@hiscount", lobby.HistoryCount);

			SetParameter(coll, "@sort", lobby.SortIndex);

			cmd.ExecuteNonQuery();
			// The same command runs again with new text; the bound parameters are unused by this
			// query. The lobby is given the largest LobbyID in the table, which is taken to be the
			// row just inserted.
			cmd.CommandText = "SELECT MAX(LobbyID) FROM " + prefix + "Lobby";
			
			lobby.LobbyId = Convert.ToInt32(cmd.ExecuteScalar());
		}
		/// <summary>
		/// Deletes by LobbyId only, so any IChatLobby implementation works here.
		/// </summary>
		public void DeleteLobby(IChatLobby ilobby)
		{
			SqlCommand cmd = this.CreateCommand();
			cmd.CommandText = "DELETE " + prefix + "Lobby WHERE LobbyId=@lobbyid";
			SetParameter(cmd.Parameters,"@lobbyid" , ilobby.LobbyId);
			cmd.ExecuteNonQuery();
		}
		/// <summary>
		/// Overwrites every editable column of the lobby whose LobbyId matches; no row changes when
		/// the id is absent. The argument must be an AppLobby.
		/// </summary>
		public void UpdateLobby(IChatLobby ilobby)
		{
			AppLobby lobby = (AppLobby)ilobby;

			SqlCommand cmd = this.CreateCommand();
			cmd.CommandText = "UPDATE " + prefix + "Lobby SET Title=@title,Topic=@topic,Announcement=@announce,MaxOnlineCount=@maxonline,Locked=@locked,AllowAnonymous=@anony,[Password]=@pwd,Description=@description,Integration=@integration,ManagerList=@managerlist,MaxIdleMinute=@maxidle,AutoAwayMinute=@autoaway,HistoryDay=@hisday,HistoryCount=@hiscount,SortIndex=@sort WHERE LobbyId=@lobbyid";
			SqlParameterCollection coll = cmd.Parameters;
	
			SetParameter(coll,"@title" , lobby.Title);
			SetParameter(coll,"@topic" , lobby.Topic);
			SetParameter(coll,"@announce" , lobby.Announcement);
			SetParameter(coll,"@maxonline" , lobby.MaxOnlineCount);
			SetParameter(coll,"@locked" , lobby.Locked);
			SetParameter(coll,"@anony" , lobby.AllowAnonymous);
			SetParameter(coll,"@pwd" , lobby.Password);
			SetParameter(coll,"@description" , lobby.Description);
			SetParameter(coll,"@integration" , lobby.Integration);
			SetParameter(coll, "@managerlist", lobby.ManagerList);
			SetParameter(coll,"@maxidle" , lobby.MaxIdleMinute);
			SetParameter(coll,"@autoaway" , lobby.AutoAwayMinute);
			SetParameter(coll, "@hisday", lobby.HistoryDay);
			SetParameter(coll, "@hiscount", lobby.HistoryCount);
			SetParameter(coll, "@sort", lobby.SortIndex);
			SetParameter(coll, "@lobbyid", lobby.LobbyId);
			
			cmd.ExecuteNonQuery();
		}
		#endregion
		#region for web events
		/// <summary>
		/// Writes one event row stamped with local time. Events whose message is longer than 3000
		/// characters, or that SkipEvent rejects, are dropped without an error.
		/// </summary>
		public void LogEvent(ChatPlace place,ChatIdentity user, string category, string message)
		{
			// The length check comes first and dereferences message, so a null message throws
			// NullReferenceException.
			if(message.Length > 3000)return;
			if(SkipEvent(place, user, category))return;
			
			SqlCommand cmd = this.CreateCommand();

			cmd.CommandText = "INSERT INTO " + prefix + "LogEvent (EvtTime,Category,Portal,Place,UserName,UserId,Message) VALUES (@time,@category,@portal,@place,@username,@userid,@message)";
			SqlParameterCollection coll = cmd.Parameters;
	
			// DateTime.Now stores the server's local time, and the message reads and purges in
			// this class compare against local time too.
			SetParameter(coll, "@time", DateTime.Now);
			SetParameter(coll, "@category", category);
			SetParameter(coll, "@portal", place.Portal.Name);
			SetParameter(coll, "@place", place.PlaceName);
			// Events without a user store NULL for both the name and the id.
			SetParameter(coll, "@username", user == null ? System.DBNull.Value : (object)user.DisplayName);
			SetParameter(coll, "@userid", user == null ? System.DBNull.Value : (object)user.UniqueId);
			SetParameter(coll, "@message", message);

			cmd.ExecuteNonQuery();
		}
		#endregion
		#region for chatting messages
		/// <summary>
		/// Appends one chat message to the LogMessage table. The sender must be non-null, while a
		/// null target, text or html is stored as NULL.
		/// </summary>
		public void LogMessage(ChatPlace place,ChatIdentity sender, ChatIdentity target, bool whisper,string text,string html)
		{
			SqlCommand cmd = this.CreateCommand();

			cmd.CommandText = "INSERT INTO " + prefix + "LogMessage (MsgTime,Location,Place,Sender,SenderId,Target,TargetId,Whisper,IPAddress,Text,Html) VALUES (@time,@location,@place,@sender,@senderid,@target,@targetid,@whisper,@ipaddr,@text,@html)";
			SqlParameterCollection coll = cmd.Parameters;
	
			SetParameter(coll, "@time", DateTime.Now);
			SetParameter(coll, "@location", place.Location);
			SetParameter(coll, "@place", place.PlaceName);
			SetParameter(coll,"@sender",sender.DisplayName);
			SetParameter(coll,"@senderid" , sender.UniqueId);
			SetParameter(coll,"@target" , target == null ? System.DBNull.Value: (object)target.DisplayName);
			SetParameter(coll,"@targetid" , target == null ? System.DBNull.Value: (object)target.UniqueId);
			// The whisper flag is stored as the integer 1 or 0, and the reads in this class turn
			// it back with == 1 or != 0.
			SetParameter(coll, "@whisper", whisper ? 1 : 0);
			SetParameter(coll, "@ipaddr", sender.IPAddress);
			SetParameter(coll, "@text", text == null ? System.DBNull.Value : (object)text);
			SetParameter(coll, "@html", html == null ? System.DBNull.Value : (object)html);

			cmd.ExecuteNonQuery();
		}
		/// <summary>
		/// Appends one instant message. Offline is stored as 1 or 0, and LoadInstantOfflineMessages
		/// later selects rows where it is 1.
		/// </summary>
		public void LogInstantMessage(ChatIdentity sender, string targetid, string targetname, bool offline,string text,string html)
		{
			SqlCommand cmd = this.CreateCommand();

			cmd.CommandText = "INSERT INTO " + prefix + "InstantMessage (MsgTime,Sender,SenderId,Target,TargetId,Offline,IPAddress,Text,Html) VALUES (@time,@sender,@senderid,@target,@targetid,@offline,@ipaddr,@text,@html)";
			SqlParameterCollection coll = cmd.Parameters;
	
			SetParameter(coll, "@time", DateTime.Now);
			SetParameter(coll,"@sender",sender.DisplayName);
			SetParameter(coll,"@senderid" , sender.UniqueId);
			SetParameter(coll,"@target",targetname);
			SetParameter(coll,"@targetid" , targetid);
			SetParameter(coll, "@offline", offline?1:0);
			SetParameter(coll, "@ipaddr", sender.IPAddress);
			SetParameter(coll, "@text", text == null ? System.DBNull.Value : (object)text);
			SetParameter(coll, "@html", html == null ? System.DBNull.Value : (object)html);

			cmd.ExecuteNonQuery();
		}
		/// <summary>
		/// Returns up to maxcount of the newest messages for a place sent at or after afterdate,
		/// ordered oldest first.
		/// </summary>
		public ChatMsgData[] LoadChannelHistoryMessages(string channelname,int maxcount,DateTime afterdate)
		{
			ArrayList list = new ArrayList();
			
			SqlCommand cmd = this.CreateCommand();

			// maxcount is an int formatted into TOP, so only digits and a sign can enter the SQL
			// text. For example, maxcount 50 gives "SELECT TOP 50 ...", which picks the 50 newest
			// rows.
			cmd.CommandText = "SELECT TOP " + maxcount.ToString() + " MessageId,MsgTime,Location,SenderId,Sender,TargetId,Target,Whisper,Text,Html FROM " + prefix + "LogMessage WHERE Place=@placename AND MsgTime>=@afterdate ORDER BY MsgTime DESC";
			SetParameter(cmd.Parameters, "@placename", channelname);
			SetParameter(cmd.Parameters, "@afterdate", afterdate);

			using(SqlDataReader rdr = cmd.ExecuteReader())
			{
				while(rdr.Read())
				{
					ChatMsgData msg = new ChatMsgData();
					msg.MessageId = rdr.GetInt32(0);
					msg.Time = rdr.GetDateTime(1);
					msg.Location = rdr.GetString(2);
					msg.SenderId = rdr.GetString(3);
					msg.Sender = rdr.GetString(4);
					if(!rdr.IsDBNull(5))msg.TargetId = rdr.GetString(5);
					if(!rdr.IsDBNull(6))msg.Target = rdr.GetString(6);
					if(!rdr.IsDBNull(8))msg.Text = rdr.GetString(8);
					if(!rdr.IsDBNull(9))msg.Html = rdr.GetString(9);
					msg.Whisper = rdr.GetInt32(7)==1;
					list.Add(msg);
				}
			}
			// The query sorts newest first so TOP keeps the latest rows, and reversing puts them
			// back in time order for display.
			list.Reverse();
			return (ChatMsgData[])list.ToArray(typeof(ChatMsgData));
		}
		/// <summary>
		/// Returns every offline message for one target sent strictly after the given time, ordered
		/// oldest first.
		/// </summary>
		public ChatMsgData[] LoadInstantOfflineMessages(string targetid, DateTime time)
		{
			ArrayList list = new ArrayList();
			
			SqlCommand cmd = this.CreateCommand();

			// The comparison is strictly greater than, so a message stamped exactly at the passed
			// time is excluded.
			cmd.CommandText = "SELECT MessageId,MsgTime,SenderId,Sender,TargetId,Target,Offline,Text,Html FROM " + prefix + "InstantMessage WHERE Offline=1 AND MsgTime>@time AND TargetId=@targetid ORDER BY MsgTime DESC";
			SetParameter(cmd.Parameters, "@targetid", targetid);
			SetParameter(cmd.Parameters, "@time", time);

			using(SqlDataReader rdr = cmd.ExecuteReader())
			{
				while(rdr.Read())
				{
					ChatMsgData msg = new ChatMsgData();
					msg.MessageId = rdr.GetInt32(0);
					// InstantMessage has no Location column, so every message read here is tagged
					// with the fixed "Messenger" location.
					msg.Location = "Messenger";
					msg.Time = rdr.GetDateTime(1);
					msg.SenderId = rdr.GetString(2);
					msg.Sender = rdr.GetString(3);
					msg.TargetId = rdr.GetString(4);
					msg.Target = rdr.GetString(5);
					if(!rdr.IsDBNull(7))msg.Text = rdr.GetString(7);
					if(!rdr.IsDBNull(8))msg.Html = rdr.GetString(8);
					msg.Offline = rdr.GetInt32(6)==1;
					list.Add(msg);
				}
			}
			// The query is newest first; reversing gives chronological order.
			list.Reverse();
			return (ChatMsgData[])list.ToArray(typeof(ChatMsgData));
		}
		/// <summary>
		/// Pages backward through one owner's instant messages, newest first, hiding those the
		/// owner soft-deleted. Pass maxid int.MaxValue for the first page, then the smallest
		/// MessageId seen as maxid for the next one.
		/// </summary>
		public ChatMsgData[] LoadInstantMessages(string ownerid, string targetid, bool offlineOnly, int maxid,int pagesize)
		{
			if(ownerid == null || ownerid == "")
				throw new ArgumentNullException("ownerid");

			ArrayList list = new ArrayList();
			SqlCommand cmd = this.CreateCommand();
			
			StringBuilder sql = new StringBuilder();	
			sql.Append("SELECT ");
			// A pagesize of zero or less, or int.MaxValue, leaves TOP out and returns every
			// matching row.
			if(pagesize > 0 && pagesize < int.MaxValue)
			{
				sql.Append("TOP ");
				sql.Append(pagesize);
				sql.Append(" ");
			}
			sql.Append("MessageId,MsgTime,SenderId,Sender,TargetId,Target,Offline,Text,Html ");
			sql.Append("From ");
			sql.Append(prefix);
			sql.Append("InstantMessage ");
			sql.Append("WHERE ");
			// The first clause starts the WHERE, and "1=1" stands in when there is no filter so
			// the following AND stays valid. For example, offlineOnly false with maxid
			// int.MaxValue gives "WHERE 1=1 AND (...)".
			if(offlineOnly)
			{
				if(maxid < int.MaxValue)
				{
					sql.Append(" MessageId<@maxid AND Offline=1 ");
				}
				else
				{
					sql.Append(" Offline=1 ");
				}
			}
			else if(maxid < int.MaxValue)
			{
				sql.Append(" MessageId<@maxid ");
			}
			else
			{
				sql.Append(" 1=1 ");
			}
			// With no target, the query matches messages the owner sent and has not deleted as
			// sender, plus messages the owner received and has not deleted as target. ISNULL
			// counts a NULL flag as not deleted.
			if(targetid == null || targetid == "")
			{
				sql.Append(" AND ( (SenderId=@ownerid AND ISNULL(DeletedBySender,0)<>1) OR (TargetId=@ownerid AND ISNULL(DeletedByTarget,0)<>1) ) ");
			}
			else
			{
				// With a target, only the conversation between the two ids is matched, in both
				// directions, and each direction honours the owner's own delete flag.
				sql.Append(" AND (  (SenderId=@ownerid AND TargetId=@targetid AND ISNULL(DeletedBySender,0)<>1) OR (SenderId=@targetid AND TargetId=@ownerid AND ISNULL(DeletedByTarget,0)<>1) ) ");
			}
			sql.Append("ORDER BY MsgTime DESC");

			cmd.CommandText = sql.ToString();

			// All three parameters are bound even when the SQL text does not use @targetid or
			// @maxid; a null targetid binds as NULL.
			SetParameter(cmd.Parameters, "@ownerid", ownerid);
			SetParameter(cmd.Parameters, "@targetid", targetid);
			SetParameter(cmd.Parameters, "@maxid", maxid);

			using(SqlDataReader rdr = cmd.ExecuteReader())
			{
				while(rdr.Read())
				{
					ChatMsgData msg = new ChatMsgData();
					msg.MessageId = rdr.GetInt32(0);
					msg.Time = rdr.GetDateTime(1);
					msg.SenderId = rdr.GetString(2);
					msg.Sender = rdr.GetString(3);
					msg.TargetId = rdr.GetString(4);
					msg.Target = rdr.GetString(5);
					if(!rdr.IsDBNull(7))msg.Text = rdr.GetString(7);
					if(!rdr.IsDBNull(8))msg.Html = rdr.GetString(8);
					msg.Offline = rdr.GetInt32(6)==1;
					list.Add(msg);
				}
			}
			// The list is not reversed, so a page stays newest first.
			return (ChatMsgData[])list.ToArray(typeof(ChatMsgData));
		}
		/// <summary>
		/// Soft-deletes an owner's instant messages by setting per-side flags, so the other party
		/// still sees them. With a target, only that conversation is flagged. An empty owner id
		/// throws.
		/// </summary>
		public void DeleteInstantMessages(string ownerid, string targetid)
		{
			if(ownerid == null || ownerid == "")
				throw new ArgumentNullException("ownerid");
			bool hasTarget = targetid != null && targetid != "";
			
			SqlCommand cmd = this.CreateCommand();
			StringBuilder sql = new StringBuilder();
			sql.Append("UPDATE ");
			sql.Append(prefix);
			sql.Append("InstantMessage ");
			
			// The first pass flags messages the owner sent, so they disappear from the owner's
			// LoadInstantMessages results.
			sql.Append("SET DeletedBySender=1 ");

			sql.Append("WHERE SenderId=@ownerid ");
			SetParameter(cmd.Parameters, "@ownerid", ownerid);
			if(hasTarget)
			{
				sql.Append("AND TargetId=@targetid");
				SetParameter(cmd.Parameters, "@targetid", targetid);
			}

			cmd.CommandText = sql.ToString();
			cmd.ExecuteNonQuery();

			// A fresh command is used for the second pass so its parameter collection starts empty
			// and @ownerid and @targetid can be bound again.
			cmd = this.CreateCommand();
			sql = new StringBuilder();
			sql.Append("UPDATE ");
			sql.Append(prefix);
			sql.Append("InstantMessage ");

			sql.Append("SET DeletedByTarget=1 ");

			sql.Append("WHERE TargetId=@ownerid ");
			SetParameter(cmd.Parameters, "@ownerid", ownerid);
			if(hasTarget)
			{
				sql.Append("AND SenderId=@targetid");
				SetParameter(cmd.Parameters, "@targetid", targetid);
			}

			cmd.CommandText = sql.ToString();
			cmd.ExecuteNonQuery();
		}

		#endregion
		#region for support related stuff

		/// <summary>
		/// Loads all departments and then fills each department's Agents array with one query per
		/// department.
		/// </summary>
		public SupportDepartment[] LoadDepartments()
		{
			ArrayList depList = new ArrayList();
			SqlCommand cmd = this.CreateCommand();
			cmd.CommandText = "SELECT DepartmentId,DepartmentName FROM " + prefix + "SupportDepartment";
			using(SqlDataReader rdr = cmd.ExecuteReader())
			{
				while(rdr.Read())
				{
					SupportDepartment dep = new SupportDepartment();
					dep.DepartmentId = rdr.GetInt32(0);
					dep.Name = rdr.GetString(1);
					depList.Add(dep);
				}
			}
			
			// The department reader is closed by now, so the same command can be reused on the
			// shared connection with a single Int parameter whose value changes on each pass.
			cmd.CommandText = "SELECT AgentUserId FROM " + prefix + "SupportAgent WHERE DepartmentId=@depid";
			SqlParameter param = new SqlParameter("@depid", System.Data.SqlDbType.Int);
			cmd.Parameters.Add(param);
			ArrayList agentlist = new ArrayList();
			foreach(SupportDepartment dep in depList)
			{
				param.Value = dep.DepartmentId;
				using(SqlDataReader rdr = cmd.ExecuteReader())
				{
					while(rdr.Read())
					{
						SupportAgent agent = new SupportAgent();
						agent.UserId = rdr.GetString(0);
						agent.Department = dep;
						agentlist.Add(agent);
					}
				}
				// A new list is made only after it has been handed to a department. Departments
				// with no agents never get Agents set and keep the object's default.
				if(agentlist.Count != 0)
				{
					dep.Agents = (SupportAgent[])agentlist.ToArray(typeof(SupportAgent));
					agentlist = new ArrayList();
				}
			}
			return (SupportDepartment[])depList.ToArray(typeof(SupportDepartment));
		}
		/// <summary>
		/// Inserts a department by name only; the table supplies the id. A null name throws.
		/// </summary>
		public void AddDepartment(string name)
		{
			if(name == null)throw new ArgumentNullException("name");
			SqlCommand cmd = this.CreateCommand();
			cmd.CommandText = "INSERT INTO " + prefix + "SupportDepartment (DepartmentName) VALUES (@name)";
			SetParameter(cmd.Parameters, "@name", name);
			cmd.ExecuteNonQuery();
		}
		/// <summary>
		/// Links a user id to a department. Nothing here checks that the department exists or that
		/// the link is new.
		/// </summary>
		public void AddAgent(int departmentid, string userid)
		{
			if(userid == null)throw new ArgumentNullException("userid");
			SqlCommand cmd = this.CreateCommand();
			cmd.CommandText = "INSERT INTO " + prefix + "SupportAgent (DepartmentId,AgentUserId) VALUES (@depid,@userid)";
			SetParameter(cmd.Parameters, "@depid", departmentid);
			SetParameter(cmd.Parameters, "@userid", userid);
			
			cmd.ExecuteNonQuery();
		}
		/// <summary>
		/// Deletes only the department row; SupportAgent rows that reference it are not touched by
		/// this statement.
		/// </summary>
		public void RemoveDepartment(int departmentid)
		{
			SqlCommand cmd = this.CreateCommand();
			cmd.CommandText = "DELETE FROM " + prefix + "SupportDepartment WHERE DepartmentId=@depid";
			SetParameter(cmd.Parameters, "@depid", departmentid);
			cmd.ExecuteNonQuery();
		}
		/// <summary>
		/// Renames by id. A null name binds as NULL, and an unknown id changes no rows.
		/// </summary>
		public void RenameDepartment(int departmentid, string newname)
		{
			SqlCommand cmd = this.CreateCommand();
			cmd.CommandText = "UPDATE " + prefix + "SupportDepartment SET DepartmentName=@newname WHERE DepartmentId=@depid";
			SetParameter(cmd.Parameters, "@depid", departmentid);
			SetParameter(cmd.Parameters, "@newname", newname);
			cmd.ExecuteNonQuery();
		}
		/// <summary>
		/// Removes one agent link matched by both department and user id. A null userid throws.
		/// </summary>
		public void RemoveAgent(int departmentid, string userid)
		{
			if(userid == null)throw new ArgumentNullException("userid");
			SqlCommand cmd = this.CreateCommand();
			cmd.CommandText = "DELETE FROM " + prefix + "SupportAgent WHERE DepartmentId=@depid AND AgentUserId=@userid";
			SetParameter(cmd.Parameters, "@depid", departmentid);
			SetParameter(cmd.Parameters, "@userid", userid);
			cmd.ExecuteNonQuery();
		}



		/// <summary>
		/// Inserts a session and writes the generated SessionId back into the passed object.
		/// </summary>
		public void CreateSession(SupportSession session)
		{
			SqlCommand cmd = this.CreateCommand();
			// SCOPE_IDENTITY() in the same batch returns the identity created by this INSERT in
			// this scope, and ExecuteScalar reads it as the new id.
			cmd.CommandText = @"INSERT INTO " + prefix + @"SupportSession ([BeginTime], [DepartmentId], [AgentUserId], [CustomerId], [DisplayName], [ActiveTime], [Email], [IPAddress], [Culture], [Platform], [Browser], [AgentRating], [SessionData],[Url],[Referrer]) 
VALUES( @BeginTime, @DepartmentId, @AgentUserId, @CustomerId, @DisplayName, @ActiveTime, @Email, @IPAddress, @Culture, @Platform, @Browser, @AgentRating, @SessionData,@Url,@Referrer)
SELECT SCOPE_IDENTITY()";
			
			SqlParameterCollection coll = cmd.Parameters;
			SetParameter(coll,"@BeginTime",session.BeginTime);
			SetParameter(coll,"@DepartmentId",session.DepartmentId);
			SetParameter(coll,"@AgentUserId",session.AgentUserId);
			SetParameter(coll,"@CustomerId",session.CustomerId);
			SetParameter(coll,"@DisplayName",session.DisplayName);			
			SetParameter(coll,"@ActiveTime",session.ActiveTime);
			SetParameter(coll,"@Email",session.Email);
			SetParameter(coll,"@IPAddress",session.IPAddress);
			SetParameter(coll,"@Culture",session.Culture);
			SetParameter(coll,"@Platform",session.Platform);
			SetParameter(coll,"@Browser",session.Browser);
			SetParameter(coll,"@AgentRating",session.AgentRating);
			SetParameter(coll,"@SessionData",session.SessionData);
			SetParameter(coll,"@Url",session.Url);
			SetParameter(coll,"@Referrer",session.Referrer);
			
			session.SessionId = Convert.ToInt32(cmd.ExecuteScalar());
		}
		/// <summary>
		/// Overwrites every stored field of the session row matched by SessionId.
		/// </summary>
		public void UpdateSession(SupportSession session)
		{
			SqlCommand cmd = this.CreateCommand();
			cmd.CommandText = @"UPDATE " + prefix + @"SupportSession SET [BeginTime]=@BeginTime, [DepartmentId]=@DepartmentId, [AgentUserId]=@AgentUserId, [CustomerId]=@CustomerId, [DisplayName]=@DisplayName, [ActiveTime]=@ActiveTime, [Email]=@Email, [IPAddress]=@IPAddress, [Culture]=@Culture, [Platform]=@Platform, [Browser]=@Browser, [AgentRating]=@AgentRating, [SessionData]=@SessionData,[Url]=@Url,[Referrer]=@Referrer WHERE SessionId=@SessionId";

			SqlParameterCollection coll = cmd.Parameters;
			SetParameter(coll,"@BeginTime",session.BeginTime);
			SetParameter(coll,"@DepartmentId",session.DepartmentId);
			SetParameter(coll,"@AgentUserId",session.AgentUserId);
			SetParameter(coll,"@CustomerId",session.CustomerId);
			SetParameter(coll,"@DisplayName",session.DisplayName);			
			SetParameter(coll,"@ActiveTime",session.ActiveTime);
			SetParameter(coll,"@Email",session.Email);
			SetParameter(coll,"@IPAddress",session.IPAddress);
			SetParameter(coll,"@Culture",session.Culture);
			SetParameter(coll,"@Platform",session.Platform);
			SetParameter(coll,"@Browser",session.Browser);
			SetParameter(coll,"@AgentRating",session.AgentRating);
			SetParameter(coll,"@SessionData",session.SessionData);
			SetParameter(coll,"@Url",session.Url);
			SetParameter(coll,"@Referrer",session.Referrer);
			SetParameter(coll, "@SessionId", session.SessionId);
			cmd.ExecuteNonQuery();

		}
		/// <summary>
		/// Shared reader for every session query. Rows are mapped by column name, so the callers'
		/// SELECT * must include all of these columns.
		/// </summary>
		private SupportSession[] LoadSessions(SqlCommand cmd)
		{
			ArrayList list = new ArrayList();
			using(SqlDataReader reader = cmd.ExecuteReader())
			{
				while(reader.Read())
				{
					SupportSession info = new SupportSession();
					// Direct casts throw on DBNull, so SessionId, BeginTime, DepartmentId,
					// AgentUserId, CustomerId, DisplayName and ActiveTime must be non-null.
					info.SessionId = (int)reader["SessionId"];
					info.BeginTime = (DateTime)reader["BeginTime"];
					info.DepartmentId = (int)reader["DepartmentId"];
					info.AgentUserId = (string)reader["AgentUserId"];
					info.CustomerId = (string)reader["CustomerId"];
					info.DisplayName = (string)reader["DisplayName"];
					info.ActiveTime = (DateTime)reader["ActiveTime"];
					// ToString turns a DBNull into an empty string, so these five fields are never
					// null after loading.
					info.Email = reader["Email"].ToString();
					info.IPAddress = reader["IPAddress"].ToString();
					info.Culture = reader["Culture"].ToString();
					info.Platform = reader["Platform"].ToString();
					info.Browser = reader["Browser"].ToString();
					// Convert.ToInt32 turns a DBNull rating into 0.
					info.AgentRating = Convert.ToInt32(reader["AgentRating"]);
					// An "as string" cast turns DBNull into null, unlike the ToString fields
					// above.
					info.SessionData = reader["SessionData"] as string;
					info.Url = reader["Url"] as string;
					info.Referrer = reader["Referrer"] as string;
					list.Add(info);
				}
			}
			return (SupportSession[])list.ToArray(typeof(SupportSession));
		}
		/// <summary>
		/// The id arrives as a string and is bound as NVarChar, so the server converts it when
		/// comparing. A match is returned only when exactly one row comes back; otherwise the
		/// result is null.
		/// </summary>
		public SupportSession SelectSession(string sessionid)
		{
			SqlCommand cmd = this.CreateCommand();
			cmd.CommandText = "SELECT * FROM " + prefix + "SupportSession WHERE SessionId=@SessionId";
			SetParameter(cmd.Parameters, "@SessionId", sessionid);
			SupportSession[] infos = LoadSessions(cmd);
			if(infos.Length == 1)return infos[0];
			return null;
		}
		/// <summary>
		/// The customer's session with the highest SessionId, or null when the customer has none.
		/// </summary>
		public SupportSession GetLastSession(string customerid)
		{
			SqlCommand cmd = this.CreateCommand();
			cmd.CommandText = "SELECT TOP 1 * FROM " + prefix + "SupportSession WHERE CustomerId=@CustomerId ORDER BY SessionId DESC";
			SetParameter(cmd.Parameters, "@CustomerId", customerid);
			SupportSession[] infos = LoadSessions(cmd);
			if(infos.Length == 1)return infos[0];
			return null;
		}
		/// <summary>
		/// All sessions of one customer, oldest id first.
		/// </summary>
		public SupportSession[] LoadCustomerSessions(string customerid)
		{
			SqlCommand cmd = this.CreateCommand();
			cmd.CommandText = "SELECT * FROM " + prefix + "SupportSession WHERE CustomerId=@CustomerId ORDER BY SessionID ASC";
			SetParameter(cmd.Parameters, "@CustomerId", customerid);
			return LoadSessions(cmd);
		}
		/// <summary>
		/// Counts the customer's sessions on the server without loading them.
		/// </summary>
		public int GetCustomerSessionCount(string customerid)
		{
			SqlCommand cmd = this.CreateCommand();
			cmd.CommandText = "SELECT COUNT(*) FROM " + prefix + "SupportSession WHERE CustomerId=@CustomerId";
			SetParameter(cmd.Parameters, "@CustomerId", customerid);
			return Convert.ToInt32(cmd.ExecuteScalar());
		}
		/// <summary>
		/// All sessions handled by one agent, oldest id first.
		/// </summary>
		public SupportSession[] LoadAgentSessions(string agentid)
		{
			SqlCommand cmd = this.CreateCommand();
			cmd.CommandText = "SELECT * FROM " + prefix + "SupportSession WHERE AgentUserId=@AgentUserId ORDER BY SessionID ASC";
			SetParameter(cmd.Parameters, "@AgentUserId", agentid);
			return LoadSessions(cmd);
		}
		/// <summary>
		/// Deletes sessions whose BeginTime falls in the inclusive range, narrowed by each filter
		/// that is non-null and non-empty. It matches exactly the rows SearchAgentSessions returns
		/// for the same arguments.
		/// </summary>
		public void DeleteAgentSessions(DateTime start, DateTime endtime, string agentid, string departmentid, string customer, string email, string ipaddr, string culture)
		{
			SqlCommand cmd = this.CreateCommand();
			StringBuilder cmdtext = new StringBuilder();
			// Both ends are inclusive: a row starting exactly at endtime is deleted.
			cmdtext.Append("DELETE ").Append(prefix).Append("SupportSession WHERE BeginTime>=@start AND BeginTime<=@endtime");
			SetParameter(cmd.Parameters, "@start", start);
			SetParameter(cmd.Parameters, "@endtime", endtime);
			if(agentid != null && agentid != "")
			{
				cmdtext.Append(" AND AgentUserId=@agentid");
				SetParameter(cmd.Parameters, "@agentid", agentid);
			}
			if(departmentid != null && departmentid != "")
			{
				cmdtext.Append(" AND DepartmentId=@departmentid");
				SetParameter(cmd.Parameters, "@departmentid", departmentid);
			}
			if(customer != null && customer != "")
			{
				cmdtext.Append(" AND DisplayName LIKE @customer");
				// Text filters are wrapped in % for substring matching, so customer "ann" matches
				// "Joanne". A % or _ inside the input also acts as a wildcard.
				SetParameter(cmd.Parameters, "@customer", "%" + customer + "%");
			}
			if(email != null && email != "")
			{
				cmdtext.Append(" AND Email LIKE @email");
				SetParameter(cmd.Parameters, "@email", "%" + email + "%");
			}
			if(ipaddr != null && ipaddr != "")
			{
				cmdtext.Append(" AND IPAddress LIKE @ipaddr");
				SetParameter(cmd.Parameters, "@ipaddr", "%" + ipaddr + "%");
			}
			if(culture != null && culture != "")
			{
				cmdtext.Append(" AND Culture LIKE @culture");
				SetParameter(cmd.Parameters, "@culture", "%" + culture + "%");
			}
			
			cmd.CommandText = cmdtext.ToString();
			cmd.ExecuteNonQuery();

		}
		/// <summary>
		/// Same filters as DeleteAgentSessions, returned oldest id first. departmentid is a string
		/// bound as NVarChar and compared to DepartmentId on the server.
		/// </summary>
		public SupportSession[] SearchAgentSessions(DateTime start, DateTime endtime, string agentid, string departmentid, string customer, string email, string ipaddr, string culture)
		{
			SqlCommand cmd = this.CreateCommand();
			StringBuilder cmdtext = new StringBuilder();
			cmdtext.Append("SELECT * FROM ").Append(prefix).Append("SupportSession WHERE BeginTime>=@start AND BeginTime<=@endtime");
			SetParameter(cmd.Parameters, "@start", start);
			SetParameter(cmd.Parameters, "@endtime", endtime);
			if(agentid != null && agentid != "")
			{
				cmdtext.Append(" AND AgentUserId=@agentid");
				SetParameter(cmd.Parameters, "@agentid", agentid);
			}
			if(departmentid != null && departmentid != "")
			{
				cmdtext.Append(" AND DepartmentId=@departmentid");
				SetParameter(cmd.Parameters, "@departmentid", departmentid);
			}
			if(customer != null && customer != "")
			{
				cmdtext.Append(" AND DisplayName LIKE @customer");
				SetParameter(cmd.Parameters, "@customer", "%" + customer + "%");
			}
			if(email != null && email != "")
			{
				cmdtext.Append(" AND Email LIKE @email");
				SetParameter(cmd.Parameters, "@email", "%" + email + "%");
			}
			if(ipaddr != null && ipaddr != "")
			{
				cmdtext.Append(" AND IPAddress LIKE @ipaddr");
				SetParameter(cmd.Parameters, "@ipaddr", "%" + ipaddr + "%");
			}
			if(culture != null && culture != "")
			{
				cmdtext.Append(" AND Culture LIKE @culture");
				SetParameter(cmd.Parameters, "@culture", "%" + culture + "%");
			}
			
			cmdtext.Append(" ORDER BY SessionID ASC");
			cmd.CommandText = cmdtext.ToString();

			return LoadSessions(cmd);

		}
		
		/// <summary>
		/// Overwrites every field of the feedback row matched by FeedbackId.
		/// </summary>
		public void UpdateFeedback(SupportFeedback feedback)
		{
			SqlCommand cmd = this.CreateCommand();
			cmd.CommandText = "UPDATE " + prefix + "SupportFeedback SET FbTime=@FbTime,CustomerId=@CustomerId,Name=@Name,DisplayName=@DisplayName,Email=@Email,Title=@Title,Content=@Content,Comment=@Comment,CommentBy=@CommentBy WHERE FeedbackId=@FeedbackId";

			SqlParameterCollection coll = cmd.Parameters;
			SetParameter(coll, "@FeedbackId", feedback.FeedbackId);
			SetParameter(coll, "@FbTime", feedback.FbTime);
			SetParameter(coll, "@CustomerId", feedback.CustomerId);
			SetParameter(coll, "@Name", feedback.Name);
			SetParameter(coll, "@DisplayName", feedback.DisplayName);	
			SetParameter(coll, "@Email", feedback.Email);
			SetParameter(coll, "@Title", feedback.Title);
			SetParameter(coll, "@Content", feedback.Content);
			SetParameter(coll, "@Comment", feedback.Comment);
			SetParameter(coll, "@CommentBy", feedback.CommentBy);

			cmd.ExecuteNonQuery();

		}
		/// <summary>
		/// Inserts a feedback row; the id comes from the table and is not read back into the
		/// object.
		/// </summary>
		public void AddFeedback(SupportFeedback feedback)
		{
			
			SqlCommand cmd = this.CreateCommand();
			cmd.CommandText = "INSERT INTO " + prefix + "SupportFeedback (FbTime,CustomerId,Name,DisplayName,Email,Title,Content,Comment,CommentBy) VALUES (@FbTime,@CustomerId,@Name,@DisplayName,@Email,@Title,@Content,@Comment,@CommentBy)";

			SqlParameterCollection coll = cmd.Parameters;

			SetParameter(coll, "@FbTime", feedback.FbTime);
			SetParameter(coll, "@CustomerId", feedback.CustomerId);
			SetParameter(coll, "@Name", feedback.Name);
			SetParameter(coll, "@DisplayName", feedback.DisplayName);	
			SetParameter(coll, "@Email", feedback.Email);
			SetParameter(coll, "@Title", feedback.Title);
			SetParameter(coll, "@Content", feedback.Content);
			SetParameter(coll, "@Comment", feedback.Comment);
			SetParameter(coll, "@CommentBy", feedback.CommentBy);
			cmd.ExecuteNonQuery();
		}
		/// <summary>
		/// With history false, only rows whose CommentBy is NULL are returned; with true, all rows
		/// are returned. Both are ordered by FeedbackId.
		/// </summary>
		public SupportFeedback[] LoadFeedbacks(bool history)
		{
			SqlCommand cmd = this.CreateCommand();
			// When history is true the empty filter still leaves a space before ORDER BY, so the
			// SQL stays well-formed.
			cmd.CommandText = "SELECT * FROM " + prefix + "SupportFeedback " + (history ? "" : "WHERE CommentBy IS NULL") +  " ORDER BY FeedbackId ASC";
			
			ArrayList list = new ArrayList();
			using(SqlDataReader reader = cmd.ExecuteReader())
			{
				while(reader.Read())
				{
					SupportFeedback info = new SupportFeedback();
					// Id, time, Name, DisplayName, Title and Content are cast directly and must be
					// non-null. Email becomes "" on NULL, and the other text fields become null.
					info.FeedbackId = (int)reader["FeedbackId"];
					info.FbTime = (DateTime)reader["FbTime"];
					info.Name = (string)reader["Name"];
					info.DisplayName = (string)reader["DisplayName"];
					info.CustomerId = reader["CustomerId"] as string;
					info.Email = reader["Email"].ToString();
					info.Title = (string)reader["Title"];
					info.Content = (string)reader["Content"];
					info.Comment = reader["Comment"] as string;
					info.CommentBy = reader["CommentBy"] as string;
					list.Add(info);
				}
			}
			return (SupportFeedback[])list.ToArray(typeof(SupportFeedback));
		}
		/// <summary>
		/// Returns one feedback, mapped like LoadFeedbacks, or null when the id has no row.
		/// </summary>
		public SupportFeedback LoadFeedback(int feedbackid)
		{
			SqlCommand cmd = this.CreateCommand();
			cmd.CommandText = "SELECT * FROM " + prefix + "SupportFeedback WHERE FeedbackId=@FeedbackId";
			SetParameter(cmd.Parameters, "@FeedbackId", feedbackid);
			using(SqlDataReader reader = cmd.ExecuteReader())
			{
				if(reader.Read())
				{
					SupportFeedback info = new SupportFeedback();
					info.FeedbackId = (int)reader["FeedbackId"];
					info.FbTime = (DateTime)reader["FbTime"];
					info.Name = (string)reader["Name"];
					info.DisplayName = (string)reader["DisplayName"];
					info.CustomerId = reader["CustomerId"] as string;
					info.Email = reader["Email"].ToString();
					info.Title = (string)reader["Title"];
					info.Content = (string)reader["Content"];
					info.Comment = reader["Comment"] as string;
					info.CommentBy = reader["CommentBy"] as string;
					return info;
				}
			}
			return null;
		}
		public void DeleteFeedback(int feedbackid)
		{
			SqlCommand cmd = this.CreateCommand();
			cmd.CommandText = "DELETE FROM " + prefix + "SupportFeedback WHERE FeedbackId=@FeedbackId";
			SetParameter(cmd.Parameters, "@FeedbackId", feedbackid);
			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Records a support message under the session's id. place is not written, and a null
		/// target, text or html is stored as NULL.
		/// </summary>
		public void LogSupportMessage(ChatPlace place,SupportSession session,string type,ChatIdentity sender, ChatIdentity target, string text, string html)
		{
			SqlCommand cmd = this.CreateCommand();
			cmd.CommandText = "INSERT INTO " + prefix + "SupportMessage (MsgTime,SessionId,MsgType,Sender,SenderId,Target,TargetId,Text,Html) VALUES (@time,@sessionid,@msgtype,@sender,@senderid,@target,@targetid,@text,@html)";
			SqlParameterCollection coll = cmd.Parameters;
	
			SetParameter(coll, "@time", DateTime.Now);
			SetParameter(coll, "@sessionid", session.SessionId);
			SetParameter(coll, "@msgtype", type);
			SetParameter(coll,"@sender",sender.DisplayName);
			SetParameter(coll,"@senderid" , sender.UniqueId);
			SetParameter(coll,"@target" , target == null ? System.DBNull.Value: (object)target.DisplayName);
			SetParameter(coll,"@targetid" , target == null ? System.DBNull.Value: (object)target.UniqueId);
			SetParameter(coll, "@text", text == null ? System.DBNull.Value : (object)text);
			SetParameter(coll, "@html", html == null ? System.DBNull.Value : (object)html);
			cmd.ExecuteNonQuery();
		}
		/// <summary>
		/// Reads a session's messages by MessageId ascending and then reverses them, so the result
		/// is ordered highest id first.
		/// </summary>
		public ChatMsgData[] LoadSessionMessages(int sessionid)
		{
			ArrayList list = new ArrayList();
			
			SqlCommand cmd = this.CreateCommand();

			cmd.CommandText = "SELECT MessageId,MsgTime,SenderId,Sender,TargetId,Target,Text,Html FROM " + prefix + "SupportMessage WHERE SessionId=@SessionId ORDER BY MessageID ASC";
			SetParameter(cmd.Parameters, "@SessionId", sessionid);

			using(SqlDataReader rdr = cmd.ExecuteReader())
			{
				while(rdr.Read())
				{
					ChatMsgData msg = new ChatMsgData();
					msg.MessageId = rdr.GetInt32(0);
					msg.Time = rdr.GetDateTime(1);
					msg.SenderId = rdr.GetString(2);
					msg.Sender = rdr.GetString(3);
					if(!rdr.IsDBNull(4))msg.TargetId = rdr.GetString(4);
					if(!rdr.IsDBNull(5))msg.Target = rdr.GetString(5);
					if(!rdr.IsDBNull(6))msg.Text = rdr.GetString(6);
					if(!rdr.IsDBNull(7))msg.Html = rdr.GetString(7);
					list.Add(msg);
				}
			}
			// After this reverse, for ids 10, 11 and 12 the array is 12, 11, 10.
			list.Reverse();
			return (ChatMsgData[])list.ToArray(typeof(ChatMsgData));
		}
		/// <summary>
		/// Returns the stored customer data, or null both when no row exists and when the column is
		/// NULL. A null userid throws.
		/// </summary>
		public virtual string GetCustomerData(string userid)
		{
			if(userid == null) throw new ArgumentNullException("userid");
			
			SqlCommand cmd = this.CreateCommand();
			cmd.CommandText = "SELECT CustomerData FROM " + prefix + "SupportCustomer WHERE CustomerId=@userid";
			SetParameter(cmd.Parameters, "@userid", userid);
			
			using(SqlDataReader rdr = cmd.ExecuteReader())
			{
				if(rdr.Read())
				{
					if(rdr.IsDBNull(0))return null;
					return rdr.GetString(0);
				}
			}
			return null;
		}
		/// <summary>
		/// Upserts customer data like SaveSetting. A null value deletes the row, so a later
		/// GetCustomerData returns null.
		/// </summary>
		public virtual void SetCustomerData(string userid, string value)
		{
			if(userid == null) throw new ArgumentNullException("userid");

			SqlCommand cmd = this.CreateCommand();
			if(value == null)
			{
				SetParameter(cmd.Parameters, "@userid", userid);
				cmd.CommandText = "DELETE " + prefix + "SupportCustomer WHERE CustomerId=@userid";
				cmd.ExecuteNonQuery();
			}
			else
			{
				SetParameter(cmd.Parameters, "@value", value);
				SetParameter(cmd.Parameters, "@userid", userid);
				cmd.CommandText = "UPDATE " + prefix + "SupportCustomer SET CustomerData=@value WHERE CustomerId=@userid";
				int records = cmd.ExecuteNonQuery();
				if(records == 0)
				{
					cmd.CommandText = "INSERT INTO " + prefix + "SupportCustomer (CustomerData,CustomerId) VALUES (@value,@userid)";
					cmd.ExecuteNonQuery();
				}
			}
		}

		
		/// <summary>
		/// Purges support, instant and chat message rows older than the given number of days before
		/// now.
		/// </summary>
		public void DeleteMessagesBeforeDays(int days)
		{	
			// The cutoff is local time minus days; for example, days 30 at noon on the 31st gives
			// noon on the 1st. A negative value puts the cutoff in the future and removes every
			// row stamped before it.
			DateTime date = DateTime.Now.AddDays(-days);
			SqlCommand cmd = this.CreateCommand();
			// The parameter is bound once and stays on the command while its text changes, so the
			// three DELETEs share the same cutoff.
			SetParameter(cmd.Parameters, "@date", date);
			
			cmd.CommandText = "DELETE FROM " + prefix + "SupportMessage WHERE MsgTime<@date";
			cmd.ExecuteNonQuery();

			cmd.CommandText = "DELETE FROM " + prefix + "InstantMessage WHERE MsgTime<@date";
			cmd.ExecuteNonQuery();

			cmd.CommandText = "DELETE FROM " + prefix + "LogMessage WHERE MsgTime<@date";
			cmd.ExecuteNonQuery();
		}
		/// <summary>
		/// Pages through messages for one location, newest id first, and reports the total match
		/// count through totalcount. A null location returns an empty array with totalcount 0.
		/// </summary>
		public ChatMsgData[] GetMessages(string location, string placename, int pagesize, int pageindex, out int totalcount)
		{
			if(location == null)
			{
				totalcount = 0;
				return new ChatMsgData[0];
			}

			// Matching is case-insensitive on the location name. "messenger" and "support" pick
			// their own tables and drop the location and place filters, since those tables are
			// read without them.
			location = location.ToLower();
			string tblname;
			if(location == "messenger")
			{
				tblname = "InstantMessage";
				location = null;
				placename = null;
			}
			else if(location == "support")
			{
				tblname = "SupportMessage";
				location = null;
				placename = null;
			}
			else
			{
				tblname = "LogMessage";
			}
			
			SqlCommand cmd = CreateCommand();
			cmd.CommandText = "SELECT MessageId FROM " + prefix + tblname;
			StringBuilder cmdtext = new StringBuilder();
			cmdtext.Append("SELECT MessageId FROM ").Append(prefix).Append(tblname);
			// Conditions are collected first so the first one gets WHERE and the rest get AND.
			ArrayList conds = new ArrayList();
			if(location != null)
			{
				SetParameter(cmd.Parameters, "@location", location);
				conds.Add("Location=@location");
			}
			if(placename != null)
			{
				SetParameter(cmd.Parameters, "@placename", placename);
				conds.Add("Place=@placename");
			}
			if(conds.Count != 0)
			{
				for(int i=0;i<conds.Count;i++)
				{
					if(i==0)
					{
						cmdtext.Append(" WHERE ");
					}
					else
					{
						cmdtext.Append(" AND ");
					}
					cmdtext.Append(conds[i]);
				}
			}
			// The first query reads only ids, newest first, so that totalcount can be known and a
			// page can be cut from the list by position.
			cmdtext.Append(" ORDER BY MessageId DESC ");
			ArrayList idlist = new ArrayList();
			cmd.CommandText = cmdtext.ToString();
			using(SqlDataReader rdr = cmd.ExecuteReader())
			{
				while(rdr.Read())
					idlist.Add(rdr.GetInt32(0));
			}
			
			totalcount = idlist.Count;
			
			cmdtext = new StringBuilder();
			cmdtext.Append("SELECT * FROM ").Append(prefix).Append(tblname);
			cmdtext.Append(" WHERE MessageId IN (");
			// The page covers positions pageindex*pagesize up to but not including the next
			// multiple. For example, pagesize 20 and pageindex 2 take positions 40 to 59, stopping
			// early at the end of the list.
			int begin = pageindex * pagesize;
			int end = begin + pagesize;
			
			for(int i=begin;i<end && i < idlist.Count;i++)
			{
				cmdtext.Append(idlist[i]).Append(",");
			}
			// The trailing 0 closes the comma list, so "IN (0)" is still valid SQL when the page
			// is empty; the ids are ints, so only digits and commas go into the text.
			cmdtext.Append("0)");
			
			ArrayList msglist = new ArrayList();
			cmd.CommandText = cmdtext.ToString();
			using(SqlDataReader rdr = cmd.ExecuteReader())
			{
				// The second query is SELECT * over whichever table was chosen, so optional
				// columns are looked up by name and skipped when a table lacks them.
				int idxLocation = SafeGetOrdinal(rdr, "Location");
				int idxPlace = SafeGetOrdinal(rdr, "Place");
				int idxWhisper = SafeGetOrdinal(rdr, "Whisper");
				
				while(rdr.Read())
				{
					ChatMsgData msg = new ChatMsgData();
					msg.MessageId = rdr.GetInt32(0);
					// Convert.ToString turns a DBNull into an empty string, so these fields are ""
					// rather than null when the stored value is NULL.
					msg.Text = Convert.ToString(rdr["Text"]);
					msg.Html = Convert.ToString(rdr["Html"]);
					msg.Sender = Convert.ToString(rdr["Sender"]);
					msg.SenderId = Convert.ToString(rdr["SenderId"]);
					msg.Target = Convert.ToString(rdr["Target"]);
					msg.TargetId = Convert.ToString(rdr["TargetId"]);
					msg.Time = Convert.ToDateTime(rdr["MsgTime"]);
					if(idxLocation != -1)msg.Location = rdr.GetString(idxLocation);
					if(idxPlace != -1)msg.PlaceName = rdr.GetString(idxPlace);
					if(idxWhisper != -1)msg.Whisper = rdr.GetInt32(idxWhisper) != 0;
					msglist.Add(msg);
				}
			}
			return (ChatMsgData[])msglist.ToArray(typeof(ChatMsgData));
		}

		/// <summary>
		/// Returns the column's ordinal, or -1 when GetOrdinal throws because the reader has no
		/// such column.
		/// </summary>
		private static int SafeGetOrdinal(SqlDataReader reader, string name)
		{
			try
			{
				return reader.GetOrdinal(name);
			}
			catch
			{
				return -1;
			}
		}
		#endregion
		#region for rules
        /// <summary>
        /// Reads every rule into AppRule objects. The query has no ORDER BY, so callers that need
        /// rules in SortIndex order must sort them.
        /// </summary>
        public IChatRule[] GetRules()
        {
            ArrayList rulelist = new ArrayList();

            SqlCommand cmd = this.CreateCommand();
			cmd.CommandText = "SELECT RuleId,Disabled,RuleMode,Expression,Category,SortIndex FROM " + prefix + "Rule";
			using(SqlDataReader rdr = cmd.ExecuteReader())
			{
				while(rdr.Read())
				{
					AppRule rule = new AppRule();
					rule.RuleId = rdr.GetInt32(0);
					// Every column is read with a typed getter and no DBNull check, so all six
					// must be non-null.
					rule.Disabled = rdr.GetBoolean(1);
					rule.Mode = rdr.GetString(2);
					rule.Expression = rdr.GetString(3);
					rule.Category = rdr.GetString(4);
					rule.Sort = rdr.GetInt32(5);
					rulelist.Add(rule);
				}
			}
						
			return (IChatRule[])rulelist.ToArray(typeof(IChatRule));
        }
        /// <summary>
        /// Returns the rule with this id, or null when no row matches; the id comes from the
        /// argument.
        /// </summary>
        public IChatRule GetRule(int ruleid)
        {
            SqlCommand cmd = this.CreateCommand();

			cmd.CommandText = "SELECT RuleId,Disabled,RuleMode,Expression,Category,SortIndex FROM " + prefix + "Rule WHERE RuleId=@ruleid";
			SetParameter(cmd.Parameters, "@ruleid", ruleid);
			using(SqlDataReader rdr = cmd.ExecuteReader())
			{
				if(!rdr.Read()) return null;
				AppRule rule = new AppRule();
				rule.RuleId = ruleid;
				rule.Disabled = rdr.GetBoolean(1);
				rule.Mode = rdr.GetString(2);
				rule.Expression = rdr.GetString(3);
				rule.Category = rdr.GetString(4);
				rule.Sort = rdr.GetInt32(5);

				return rule;
			}
        }
        /// <summary>
        /// Inserts a rule and then sets its RuleId to the largest id in the table, the same way
        /// CreateLobby does. The argument must be an AppRule.
        /// </summary>
        public void CreateRule(IChatRule irule)
        {
            AppRule rule = (AppRule)irule;

			SqlCommand cmd = this.CreateCommand();
			cmd.CommandText = "INSERT INTO " + prefix + "Rule (Category,Disabled,RuleMode,Expression,SortIndex) VALUES (@category,@disabled,@mode,@expression,@sort)";
			SqlParameterCollection coll = cmd.Parameters;
			SetParameter(coll, "@category", rule.Category);
			SetParameter(coll, "@disabled", rule.Disabled);
			SetParameter(coll, "@mode", rule.Mode);
			SetParameter(coll, "@expression", rule.Expression);
			SetParameter(coll, "@sort", rule.Sort);

			cmd.ExecuteNonQuery();
			cmd.CommandText = "SELECT MAX(RuleId) FROM " + prefix + "Rule";
			
			rule.RuleId = Convert.ToInt32(cmd.ExecuteScalar());
        }
        /// <summary>
        /// Deletes by RuleId only, so any IChatRule implementation works here.
        /// </summary>
        public void DeleteRule(IChatRule irule)
        {
			SqlCommand cmd = this.CreateCommand();
			cmd.CommandText = "DELETE " + prefix + "Rule WHERE RuleId=@ruleid";
			SetParameter(cmd.Parameters,"@ruleid" , irule.RuleId);
			cmd.ExecuteNonQuery();
        }
        /// <summary>
        /// Overwrites every editable field of the rule matched by RuleId; an unknown id changes no
        /// rows.
        /// </summary>
        public void UpdateRule(IChatRule irule)
        {
            AppRule rule = (AppRule)irule;

			SqlCommand cmd = this.CreateCommand();
			cmd.CommandText = "UPDATE " + prefix + "Rule SET Category=@category,Disabled=@disabled,RuleMode=@mode,Expression=@expression,SortIndex=@sort WHERE RuleId=@ruleid";
			SqlParameterCollection coll = cmd.Parameters;
			SetParameter(coll, "@category", rule.Category);
			SetParameter(coll, "@disabled", rule.Disabled);
			SetParameter(coll, "@mode", rule.Mode);
			SetParameter(coll, "@expression", rule.Expression);
			SetParameter(coll, "@sort", rule.Sort);
			SetParameter(coll, "@ruleid", rule.RuleId);

			cmd.ExecuteNonQuery();
        }

		#endregion

	}
}
