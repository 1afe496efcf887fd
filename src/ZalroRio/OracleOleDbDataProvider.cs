/*
 * Stores and loads chat application data in Oracle tables through one OleDbConnection that the
 * constructor opens and every method shares until Dispose; the data covers settings, users, portal
 * properties, lobbies, rules, event and message logs, instant messages, and support departments,
 * agents, sessions, feedback and customer data. Each table name is the configured prefix followed
 * by a fixed name. Every operation gets a command from CreateCommand, writes SQL with @name
 * placeholders and calls SetParameter, which stores the value and then has ApplyParameters rewrite
 * each placeholder as literal SQL text produced by Translate. That rewrite only touches
 * placeholders already present in CommandText, so code that assigns the text after its parameters,
 * or switches to a second statement such as the INSERT half of an update-or-insert, must call
 * ApplyParameters again. New row keys come from NextIdentity, which reads the column's current
 * maximum and adds one.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Collections;
using System.Text;

namespace ZalroRio
{
	/// <summary>
	/// Summary description for OracleOleDbDataProvider.
	/// </summary>
	public class OracleOleDbDataProvider : BaseDataProvider, IAppDataProvider, IChatDataProvider, IDisposable
	{
		/// <summary>
		/// The single connection that every command in this class runs on. It is opened in the
		/// constructor and stays open until Dispose, so methods that need a second query read their
		/// first result fully and close its reader before running the next command.
		/// </summary>
		private OleDbConnection conn;
		/// <summary>
		/// Text put in front of every table name and concatenated straight into SQL, not
		/// translated; with a prefix of zr_ the settings table becomes zr_Settings.
		/// </summary>
		private string prefix;
		/// <summary>
		/// Portal handed to the constructor; here it is only used to get the ChatProvider instance
		/// that decides whether a user is registered.
		/// </summary>
		private AppPortal _portal;
        /// <summary>
        /// Opens the connection during construction, so a bad connection string or an unreachable
        /// server fails here rather than on the first query.
        /// </summary>
        public OracleOleDbDataProvider(AppPortal portal,string connectionstring, string objectprefix)
		{
			_portal=portal;
			prefix=objectprefix;
			conn=new OleDbConnection(connectionstring);
			conn.Open();
		}

		/// <summary>
		/// Read-only access to the portal given to the constructor.
		/// </summary>
		public AppPortal Portal
		{
			get
			{
				return _portal;
			}
		}

		/// <summary>
		/// Disposing the connection closes it; any later call that runs a command from this
		/// instance fails when the command executes.
		/// </summary>
		public void Dispose()
		{
			conn.Dispose();
		}

		
		/// <summary>
		/// Returns a new command bound to the shared connection with empty CommandText; callers set
		/// the text and parameters themselves, and nothing here disposes the command afterwards.
		/// </summary>
		public OleDbCommand CreateCommand()
		{
			OleDbCommand cmd=new OleDbCommand();
			cmd.Connection=conn;
			return cmd;
		}

		/// <summary>
		/// Lookup table that TranslateBytes uses to turn each byte into its two uppercase hex
		/// digits.
		/// </summary>
		class Bytes
		{
			public static string[] Strs;
			/// <summary>
			/// Fills Strs once, on first use. Entry i*16+j is the hex digit for i followed by the
			/// digit for j, so byte 171 has i=10 and j=11 and maps to AB, and byte 0 maps to 00.
			/// </summary>
			static Bytes()
			{
				string hex="0123456789ABCDEF";
				Strs=new string[256];
				for(int i=0;i<16;i++)
				{
					for(int j=0;j<16;j++)
					{
						Strs[i*16+j]=hex[i].ToString()+hex[j].ToString();
					}
				}
			}
		}

		#region "Sql parameters method"

		/// <summary>
		/// 设置一个Sql参数
		/// </summary>
		/// <param name="cmd"></param>
		/// <param name="pname"></param>
		/// <param name="obj"></param>
		private void SetParameter(OleDbCommand cmd,string pname,object obj)
		{
			// A null command is rejected first. The value is then stored and, through
			// ApplyParameters, written into CommandText at once, so this call alone only has an
			// effect when CommandText already contains the placeholder.
			if(cmd==null)
				throw new ArgumentNullException("cmd");

			// An existing parameter with the same name is removed first, so reusing a name
			// replaces its value instead of adding a duplicate, as LoadDepartments does for each
			// department. A new value only reaches the SQL if the placeholder is back in the text,
			// which needs new CommandText.
			OleDbParameterCollection prms=cmd.Parameters;
			if(prms.Contains(pname))
				prms.Remove(prms[pname]);

			// Null and DBNull both end up as a DBNull parameter, which Translate writes as the
			// keyword NULL; for example, SET Email=@Email becomes SET Email=NULL.
			if(obj==null || Convert.IsDBNull(obj))
			{
				//OleDb不支持null型的参数，使用varchar(50)代替
				//还是不起作用，直接使用字符串替换把。

				prms.Add(pname,OleDbType.VarWChar,50).Value=DBNull.Value;
				ApplyParameters(cmd);
			}
			else
			{
				// Other values are stored as they are; their SQL form is chosen later by Translate
				// from the runtime type, not from any OleDbType.
				prms.Add(pname,obj);
				ApplyParameters(cmd);
			}
		}

		
		/// <summary>
		/// 当DataReader未关闭前，无法在同一个Connection上执行其他的Sql操作。
		/// 要防止此错，只有将命令的参数直接替换为字符。
		/// </summary>
		/// <param name="cmd"></param>
		private void ApplyParameters(OleDbCommand cmd)
		{
			// Works on a copy of the text and writes it back once. Every parameter in the
			// collection is tried in collection order, including those added by earlier
			// SetParameter calls, so calling this after assigning new CommandText refills all of
			// that text's placeholders.
			string sql=cmd.CommandText;

			foreach(OleDbParameter prm in cmd.Parameters)
			{
				//先检查一遍所有的参数是否在命令中出现
				if(sql.IndexOf(prm.ParameterName)==-1)
					continue;
				// Plain substring replacement with no word boundary, so in one command no
				// parameter name may be the beginning of another, such as @id and @idx. Every
				// occurrence is replaced, so (SenderId=@ownerid OR TargetId=@ownerid) receives the
				// literal twice.
				sql=sql.Replace(prm.ParameterName,Translate(prm.Value));
			}
			// After this the placeholders are gone from the text; the parameters stay in the
			// collection so a later call on new text can use them again.
			cmd.CommandText=sql;
		}
		
		/// <summary>
		/// Turns a value into an Oracle SQL literal chosen by the exact runtime type name. Enums
		/// and any type not listed fall to the quoted ToString() default at the end, so an enum is
		/// stored as its name in quotes.
		/// </summary>
		public string Translate(object value)
		{
			// Null and DBNull both become the bare keyword NULL, not a quoted string.
			if( value==null || Convert.IsDBNull( value ) )
				return "NULL";

			switch(value.GetType().FullName)
			{
				case "System.Char":
					// A single character is quoted with any quote doubled, so a becomes 'a' and a
					// single quote becomes four quotes.
					return "'"+value.ToString().Replace("'","''")+"'";
				case "System.String":
					// Quotes inside the string are doubled, so O'Brien becomes 'O''Brien'.
					string sql="'"+value.ToString().Replace("'","''")+"'";
					//if value contains @ then replace it as chr(64)
					if(sql.IndexOf('@')!=-1)
					{
						// No @ may stay inside the literal: ApplyParameters runs again after each
						// later SetParameter and would replace any part of the value that matched
						// a parameter name. The @ is swapped for a marker, and SQL turns it back
						// with CHR(64). An existing ~ is first escaped as ~1 so it cannot be taken
						// for the marker. Tracing x~@y gives
						// REPLACE(REPLACE('x~1~2y','~2',CHR(64)),'~1','~'), which the database
						// evaluates back to x~@y.
						if(sql.IndexOf('~')!=-1)
						{
							sql=sql.Replace("~","~1");
							sql=sql.Replace("@","~2");
							return "REPLACE(REPLACE("+sql+",'~2',CHR(64)),'~1','~')";
						}
						// Without any ~ in the value a single marker is enough, so a@b becomes
						// REPLACE('a~b','~',CHR(64)).
						sql=sql.Replace('@','~');
						return "REPLACE("+sql+",'~',CHR(64))";
                    }
                    return sql;
                case "System.DateTime":
                    // Written as a timestamp literal with milliseconds, using the 24-hour clock,
                    // so 2:07:09.25 PM appears as 14:07:09.250 after the date. The clock value is
                    // written as it is, with no time zone or Kind.
                    return "timestamp'" + ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff") + "'";
				case "System.Boolean":
					// Booleans become 1 or 0, which is why the readers treat flag columns as true
					// when they are above 0 or equal to 1.
					return ((bool)value)?"1":"0";
				case "System.Guid":
					// Written as quoted text wrapped in braces around the default hyphenated form
					// of the Guid.
					return "'{"+value.ToString()+"}'";
				case "System.Byte[]":
					// Byte arrays become hex text through TranslateBytes.
					return TranslateBytes((byte[])value);
				case "System.Byte":
				case "System.SByte":
				case "System.UInt16":
				case "System.UInt32":
				case "System.UInt64":
				case "System.Int16":
				case "System.Int32":
				case "System.Int64":
				case "System.Decimal":
					// Integer types and Decimal use their plain ToString() text without quotes.
					return value.ToString() ;
				case "System.Single":
					// A float is widened to double and goes through the same Infinity and NaN
					// checks as a double.
					return TranslateDouble( (float)value ) ;
				case "System.Double":
					return TranslateDouble( (double)value ) ;
			}
			//不能自动识别的类型。使用Ole兼容的标示法。
			return "'"+value.ToString().Replace("'","''")+"'";
		}


		/// <summary>
		/// byte数组转换成十六进制字符串
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		private string TranslateBytes(byte[] value) 
		{
			// An empty array is written as NULL, the same as a null value.
			int n = value.Length ;
			if ( n == 0 ) 
				return "NULL" ;

			StringBuilder sb = new StringBuilder() ;
			for ( int i = 0 ; i < n ; i ++ )
			{
				// Each byte indexes the 256-entry table, so the bytes 0x01 and 0xFF build 01FF.
				sb.Append(Bytes.Strs[value[i]]);
			}
			// The hex text is wrapped in Oracle's HEXTORAW, so the bytes 0x01 and 0xFF give
			// HEXTORAW('01FF').
			return "HEXTORAW('"+sb.ToString()+"')" ;
		}


		/// <summary>
		/// Translate a float or double into its string representation.
		/// If the value is NaN or Infinity then throw an ArgumentException since
		/// there is no way to represent these numbers in SQL.
		/// </summary>
		/// <param name="value">A float or double to translate</param>
		/// <returns>The value as a string.  E.G. 1.0e-10f to 1.0E-10</returns>
		private string TranslateDouble(double value) 
		{
			// Infinity is checked before NaN. Either one throws ArgumentException, which aborts
			// the SetParameter call that asked for the literal before the command runs.
			if ( double.IsInfinity(value) )
				throw new ArgumentException( "number value is Infinity" ) ;
			if ( double.IsNaN ( value ) )
				throw new ArgumentException( "number value is NaN" ) ;

			// The invariant culture keeps the decimal point as a dot, so 2.5 stays 2.5 even under
			// cultures that use a comma. Very large or very small values can come out in exponent
			// form, such as 1E-10.
			return value.ToString(System.Globalization.CultureInfo.InvariantCulture) ;
        }
		#endregion

		private int NextIdentity(string tablename,string fieldname)
		{
			// The next key is the column's current maximum plus one: a maximum of 41 gives 42. The
			// table and column names are concatenated into the SQL, not passed as parameters.
			OleDbCommand cmd=CreateCommand();
			cmd.CommandText="SELECT MAX("+fieldname+") FROM "+tablename;
			// The reader is disposed before this returns, which frees the shared connection.
			// Callers such as LogEvent call this while filling in the parameters of a command that
			// has not run yet, and that command then runs after this reader is closed.
			using(OleDbDataReader dr=cmd.ExecuteReader())
			{
				// No row or a NULL maximum, as in an empty table, starts the key at 1.
				if(!dr.Read())
					return 1;
				if(dr.IsDBNull(0))
					return 1;
				// Convert.ToInt32 accepts whatever numeric type the provider returns for the
				// aggregate.
				return Convert.ToInt32(dr.GetValue(0))+1;
			}
		}


        #region "Setting" methods
        public string LoadSetting(string name)
        {
            // A null name is rejected. A missing setting returns null, while a stored NULL comes
            // back as an empty string because Convert.ToString turns DBNull into String.Empty.
            if (name == null)
                throw new ArgumentNullException("name");
            OleDbCommand cmd = CreateCommand();
            cmd.CommandText = "SELECT SettingData FROM " + prefix + "Settings WHERE SettingName=@Name";
            // The name becomes a quoted literal in the WHERE clause, for example WHERE
            // SettingName='theme'.
            SetParameter(cmd, "@Name", name);
            using (OleDbDataReader dr = cmd.ExecuteReader())
            {
                if (dr.Read())
                    return Convert.ToString(dr.GetValue(0));
            }

            return null;
        }
        public void SaveSetting(string name, string data)
        {
            // Passing null data deletes the setting. Any other value updates the existing row, and
            // a row is inserted only when the update matched nothing.
            if (name == null)
                throw new ArgumentNullException("name");
            OleDbCommand cmd = CreateCommand();
            if (data == null)
            {
                //empty the setting, then delete it
                cmd.CommandText = "DELETE " + prefix + "Settings WHERE SettingName=@Name";
                SetParameter(cmd, "@Name", name);
                cmd.ExecuteNonQuery();
            }
            else
            {
                // SetParameter fills the @Data and @Name placeholders of this UPDATE right away,
                // so the INSERT below needs placeholders of its own.
                cmd.CommandText = "UPDATE " + prefix + "Settings SET SettingData=@Data WHERE SettingName=@Name";
                SetParameter(cmd, "@Data", data);
                SetParameter(cmd, "@Name", name);
                // Zero affected rows means no row exists for this name yet.
                int countupdated = cmd.ExecuteNonQuery();
                if (countupdated == 0)
                {
                    cmd.CommandText = "INSERT INTO " + prefix + "Settings (SettingData,SettingName) VALUES (@Data,@Name)";
                    // The INSERT text brings @Data and @Name back, and ApplyParameters fills them
                    // from the parameters kept in the collection; without this call the
                    // placeholder names would reach the database unreplaced.
                    ApplyParameters(cmd);
                    cmd.ExecuteNonQuery();
                }
            }
        }
        #endregion


        #region "UserInfo" methods
        public IChatUserInfo GetUserInfo(string userid)
		{
			// The returned object always exists; IsStored tells the caller whether a stored row
			// was actually read.
			AppUserInfo chatuser=new AppUserInfo(userid);
			chatuser.IsStored=false;
			// Users that the ChatProvider does not report as registered never touch the database
			// and come back with IsStored false and no profile data.
			if(!ChatProvider.GetInstance(Portal).IsRegisteredUser(userid))
			{
				//not a registered user
				//do nothing,even it's a member of current app
				return chatuser;
			}

			OleDbCommand cmd=CreateCommand();
			cmd.CommandText="SELECT DisplayName,Description,ServerProperties,PublicProperties,PrivateProperties,BuildinContacts,BuildinIgnores FROM "+prefix+"User WHERE UserId=@userid";
			SetParameter(cmd,"@userid",userid);
			using(OleDbDataReader dr=cmd.ExecuteReader())
			{
				// When no row matches, the object keeps only its UserId and IsStored stays false.
				// Each NULL column sets its property to null rather than an empty string.
				if(dr.Read())
				{
					chatuser.DisplayName=dr.IsDBNull(0)?null:Convert.ToString(dr.GetValue(0));
					chatuser.Description=dr.IsDBNull(1)?null:Convert.ToString(dr.GetValue(1));
					chatuser.ServerProperties=dr.IsDBNull(2)?null:Convert.ToString(dr.GetValue(2));
					chatuser.PublicProperties=dr.IsDBNull(3)?null:Convert.ToString(dr.GetValue(3));
					chatuser.PrivateProperties=dr.IsDBNull(4)?null:Convert.ToString(dr.GetValue(4));
					chatuser.BuildinContacts=dr.IsDBNull(5)?null:Convert.ToString(dr.GetValue(5));
					chatuser.BuildinIgnores=dr.IsDBNull(6)?null:Convert.ToString(dr.GetValue(6));
					chatuser.IsStored=true;
				}
			}

			return chatuser;
		}

		public void UpdateUserInfo(IChatUserInfo chatinfo)
		{
			// The cast throws InvalidCastException for any IChatUserInfo that is not an
			// AppUserInfo. Unregistered users return at once, without writing anything or changing
			// IsStored.
			AppUserInfo chatuser=(AppUserInfo)chatinfo;
			if(!ChatProvider.GetInstance(Portal).IsRegisteredUser(chatuser.UserId))
				return ;

			OleDbCommand cmd=CreateCommand();	

			cmd.CommandText="UPDATE "+prefix+"User SET DisplayName=@name,Description=@desc,ServerProperties=@server,PublicProperties=@public,PrivateProperties=@private,BuildinContacts=@contacts,BuildinIgnores=@ignores"+
				" WHERE UserId=@userid";
			SetParameter(cmd,"@name",chatuser.DisplayName);
			SetParameter(cmd,"@desc",chatuser.Description);
			SetParameter(cmd,"@server",chatuser.ServerProperties);
			SetParameter(cmd,"@public",chatuser.PublicProperties);
			SetParameter(cmd,"@private",chatuser.PrivateProperties);
			SetParameter(cmd,"@contacts",chatuser.BuildinContacts);
			SetParameter(cmd,"@ignores",chatuser.BuildinIgnores);
			SetParameter(cmd,"@userid",chatuser.UserId);
			// The UPDATE runs first; zero affected rows means no row exists for this UserId, so
			// the same values are inserted instead.
			int countupdated=cmd.ExecuteNonQuery();

			if(countupdated==0)
			{
				cmd.CommandText="INSERT INTO "+prefix+"USER (DisplayName,Description,ServerProperties,PublicProperties,PrivateProperties,BuildinContacts,BuildinIgnores,UserId) VALUES (@name,@desc,@server,@public,@private,@contacts,@ignores,@userid)";
				// Refills the placeholders of the new INSERT text from the parameters set above,
				// as SaveSetting does.
				ApplyParameters(cmd);
				cmd.ExecuteNonQuery();
			}
			// IsStored is set after either path; an exception from either statement leaves it
			// unchanged.
			chatuser.IsStored=true;
		}

        #endregion

        #region "Portal info" methods
        public IChatPortalInfo GetPortalInfo(string portalname)
        {
            // A portal without a row still yields an info object, with Properties as the
            // constructor left it; a NULL column sets Properties to null.
            AppPortalInfo portalinfo = new AppPortalInfo(portalname);
            OleDbCommand cmd = CreateCommand();
            cmd.CommandText = "SELECT Properties FROM " + prefix + "Portal WHERE PortalName=@portalname";
            SetParameter(cmd, "@portalname", portalname);
            using (OleDbDataReader dr = cmd.ExecuteReader())
            {
                if (dr.Read())
                {
                    portalinfo.Properties = dr.IsDBNull(0) ? null : Convert.ToString(dr.GetValue(0));
                }
            }
            return portalinfo;
        }

        public void UpdatePortalInfo(IChatPortalInfo portalinfo)
        {
            // The cast throws for any other IChatPortalInfo type. It then updates or inserts the
            // row for PortalName, following the same update-then-insert pattern as SaveSetting.
            AppPortalInfo chatportal = (AppPortalInfo)portalinfo;
            OleDbCommand cmd = CreateCommand();
            cmd.CommandText = "UPDATE " + prefix + "Portal SET Properties=@props WHERE PortalName=@portalname";
            SetParameter(cmd, "@props", chatportal.Properties);
            SetParameter(cmd, "@portalname", chatportal.PortalName);
            int countupdated = cmd.ExecuteNonQuery();
            if (countupdated == 0)
            {
                cmd.CommandText = "INSERT INTO " + prefix + "Portal (Properties,PortalName) VALUES (@props,@portalname)";
                // The INSERT text needs its own ApplyParameters call because the UPDATE's
                // placeholders were already replaced.
                ApplyParameters(cmd);
                cmd.ExecuteNonQuery();
            }
        }

        #endregion

		
		
		#region "Room" methods

        public IChatLobby[] GetLobbies()
		{
			ArrayList list=new ArrayList();

			OleDbCommand cmd=CreateCommand();
			// Rows come back ordered by SortIndex and then LobbyId, which is the order of the
			// returned array. The column order here fixes the ordinals read below.
			cmd.CommandText="SELECT LobbyId,Title,Topic,Announcement,MaxOnlineCount,Locked,AllowAnonymous,Password,Description,Integration,ManagerList,MaxIdleMinute,AutoAwayMinute,HistoryCount,HistoryDay,SortIndex FROM "+prefix+"Lobby ORDER BY SortIndex ASC,LobbyId ASC";
			using(OleDbDataReader dr=cmd.ExecuteReader())
			{
				while(dr.Read())
				{
					AppLobby lobby=new AppLobby();
					// Integer columns go through Convert.ToInt32, which throws
					// InvalidCastException on a NULL; text columns read through Convert.ToString
					// turn NULL into an empty string.
					lobby.LobbyId=Convert.ToInt32(dr.GetValue(0));
					lobby.Title=Convert.ToString(dr.GetValue(1));
					lobby.Topic=Convert.ToString(dr.GetValue(2));					
					lobby.Announcement=Convert.ToString(dr.GetValue(3));					

					lobby.MaxOnlineCount=Convert.ToInt32(dr.GetValue(4));
					// Flags are stored as numbers, and any value above zero counts as true,
					// matching the 1 or 0 that Translate writes for booleans.
					lobby.Locked=Convert.ToInt32(dr.GetValue(5))>0;
					lobby.AllowAnonymous=Convert.ToInt32(dr.GetValue(6))>0;
					lobby.Password=Convert.ToString(dr.GetValue(7));
					lobby.Description=Convert.ToString(dr.GetValue(8));	
					lobby.Integration=Convert.ToString(dr.GetValue(9));
					lobby.ManagerList=Convert.ToString(dr.GetValue(10));

					lobby.MaxIdleMinute=Convert.ToInt32(dr.GetValue(11));
					lobby.AutoAwayMinute=Convert.ToInt32(dr.GetValue(12));

					lobby.HistoryCount=Convert.ToInt32(dr.GetValue(13));
					lobby.HistoryDay=Convert.ToInt32(dr.GetValue(14));
					lobby.SortIndex=Convert.ToInt32(dr.GetValue(15));
					
					list.Add(lobby);
				}
			}
            // An empty table gives an empty array, not null.
            return (IChatLobby[])list.ToArray(typeof(IChatLobby));
		}

		public IChatLobby GetLobby(int lobbyid)
		{
			OleDbCommand cmd=CreateCommand();
			cmd.CommandText="SELECT LobbyId,Title,Topic,Announcement,MaxOnlineCount,Locked,AllowAnonymous,Password,Description,Integration,ManagerList,MaxIdleMinute,AutoAwayMinute,HistoryCount,HistoryDay,SortIndex FROM "+prefix+"Lobby WHERE LobbyId=@lobbyid";
			SetParameter(cmd,"@lobbyid",lobbyid);
			using(OleDbDataReader dr=cmd.ExecuteReader())
			{
				// No row with that id returns null.
				if(!dr.Read())
					return null;

				AppLobby lobby=new AppLobby();
				// LobbyId is taken from the argument; column 0 is selected but not read here.
				lobby.LobbyId=lobbyid;
				lobby.Title=Convert.ToString(dr.GetValue(1));
				lobby.Topic=Convert.ToString(dr.GetValue(2));					
				lobby.Announcement=Convert.ToString(dr.GetValue(3));					

				lobby.MaxOnlineCount=Convert.ToInt32(dr.GetValue(4));
				lobby.Locked=Convert.ToInt32(dr.GetValue(5))>0;
				lobby.AllowAnonymous=Convert.ToInt32(dr.GetValue(6))>0;
				lobby.Password=Convert.ToString(dr.GetValue(7));
				lobby.Description=Convert.ToString(dr.GetValue(8));	
				lobby.Integration=Convert.ToString(dr.GetValue(9));
				lobby.ManagerList=Convert.ToString(dr.GetValue(10));

				lobby.MaxIdleMinute=Convert.ToInt32(dr.GetValue(11));
				lobby.AutoAwayMinute=Convert.ToInt32(dr.GetValue(12));

				lobby.HistoryCount=Convert.ToInt32(dr.GetValue(13));
				lobby.HistoryDay=Convert.ToInt32(dr.GetValue(14));
				lobby.SortIndex=Convert.ToInt32(dr.GetValue(15));
				
				return lobby;
			}
		}

        public void CreateLobby(IChatLobby ilobby)
		{
            // The cast throws for objects that are not an AppLobby. The new LobbyId comes from
            // NextIdentity and is written back to the caller's object before the INSERT, so after
            // the call the object holds the key of the new row; if the INSERT throws, it keeps an
            // id that no row has.
            AppLobby lobby = (AppLobby)ilobby;
			lobby.LobbyId=NextIdentity(prefix+"Lobby","LobbyId");
			OleDbCommand cmd=CreateCommand();
			// Each placeholder appears once in VALUES, and the SetParameter calls below each
			// replace their own, so after the last call the text holds only literals. HistoryDay
			// comes before HistoryCount in both the column list and the values.
			cmd.CommandText="INSERT INTO "+prefix+"Lobby (LobbyId,Title,Topic,Announcement,MaxOnlineCount,Locked,AllowAnonymous,Password,Description,Integration,ManagerList,MaxIdleMinute,AutoAwayMinute,HistoryDay,HistoryCount,SortIndex)"+
				" VALUES(@id,@title,@topic,@announce,@maxonline,@locked,@anony,@pwd,@description,@integration,@managerlist,@maxidle,@autoaway,@hisday,@hiscount,@sort)";
			SetParameter(cmd,"@id",lobby.LobbyId);
			SetParameter(cmd,"@title",lobby.Title);
			SetParameter(cmd,"@topic",lobby.Topic);
			SetParameter(cmd,"@announce",lobby.Announcement);
			SetParameter(cmd,"@maxonline",lobby.MaxOnlineCount);
			SetParameter(cmd,"@locked",lobby.Locked);
			SetParameter(cmd,"@anony",lobby.AllowAnonymous);
			SetParameter(cmd,"@pwd",lobby.Password);
			SetParameter(cmd,"@description",lobby.Description);
			SetParameter(cmd,"@integration",lobby.Integration);
			SetParameter(cmd,"@managerlist",lobby.ManagerList);
			SetParameter(cmd,"@maxidle",lobby.MaxIdleMinute);
			SetParameter(cmd,"@autoaway",lobby.AutoAwayMinute);
			SetParameter(cmd,"@hisday",lobby.HistoryDay);
			SetParameter(cmd,"@hiscount",lobby.HistoryCount);
			SetParameter(cmd,"@sort",lobby.SortIndex);
			cmd.ExecuteNonQuery();
		}

        public void DeleteLobby(IChatLobby ilobby)
		{
			OleDbCommand cmd=CreateCommand();
			// Deletes by id only; an id that matches no row affects nothing and raises no error.
			cmd.CommandText="DELETE "+prefix+"Lobby WHERE LobbyId=@lobbyid";
			SetParameter(cmd,"@lobbyid",ilobby.LobbyId);
			cmd.ExecuteNonQuery();
		}

        public void UpdateLobby(IChatLobby ilobby)
		{
            AppLobby lobby = (AppLobby)ilobby;
			OleDbCommand cmd=CreateCommand();
			// Every editable column is overwritten from the object, keyed by LobbyId; the
			// affected-row count is not checked, so an unknown id changes nothing without any
			// error.
			cmd.CommandText="UPDATE "+prefix+"Lobby SET Title=@title,Topic=@topic,Announcement=@announce,MaxOnlineCount=@maxonline,Locked=@locked,"+
				"AllowAnonymous=@anony,Password=@pwd,Description=@description,Integration=@integration,ManagerList=@managerlist,MaxIdleMinute=@maxidle,AutoAwayMinute=@autoaway,HistoryDay=@hisday,HistoryCount=@hiscount,SortIndex=@sort WHERE LobbyId=@lobbyid";
			SetParameter(cmd,"@title",lobby.Title);
			SetParameter(cmd,"@topic",lobby.Topic);
			SetParameter(cmd,"@announce",lobby.Announcement);
			SetParameter(cmd,"@maxonline",lobby.MaxOnlineCount);
			SetParameter(cmd,"@locked",lobby.Locked);
			SetParameter(cmd,"@anony",lobby.AllowAnonymous);
			SetParameter(cmd,"@pwd",lobby.Password);
			SetParameter(cmd,"@description",lobby.Description);
			SetParameter(cmd,"@integration",lobby.Integration);
			SetParameter(cmd,"@managerlist",lobby.ManagerList);
			
			SetParameter(cmd,"@maxidle",lobby.MaxIdleMinute);
			SetParameter(cmd,"@autoaway",lobby.AutoAwayMinute);

			SetParameter(cmd,"@hisday",lobby.HistoryDay);
			SetParameter(cmd,"@hiscount",lobby.HistoryCount);
			SetParameter(cmd,"@sort",lobby.SortIndex);
			SetParameter(cmd,"@lobbyid",lobby.LobbyId);
			cmd.ExecuteNonQuery();
		}

		#endregion


		#region "Rule" methods
		public IChatRule[] GetRules()
		{
			ArrayList list=new ArrayList();

			OleDbCommand cmd=CreateCommand();
			// There is no ORDER BY, so the array follows whatever order the database returns;
			// SortIndex is loaded into Sort for callers that need an order.
			cmd.CommandText="SELECT RuleId,Disabled,RuleMode,Expression,Category,SortIndex FROM "+prefix+"Rule";
			using(OleDbDataReader dr=cmd.ExecuteReader())
			{
				while(dr.Read())
				{
					AppRule rule=new AppRule();
					rule.RuleId=Convert.ToInt32(dr.GetValue(0));
					// Disabled follows the same rule as the lobby flags, where a value above 0 is
					// true; RuleMode maps to Mode and SortIndex to Sort.
					rule.Disabled=Convert.ToInt32(dr.GetValue(1))>0;
					rule.Mode=Convert.ToString(dr.GetValue(2));
					rule.Expression=Convert.ToString(dr.GetValue(3));
					rule.Category=Convert.ToString(dr.GetValue(4));
					rule.Sort=Convert.ToInt32(dr.GetValue(5));
					list.Add(rule);
				}
			}

            return (IChatRule[])list.ToArray(typeof(IChatRule));
		}

		public IChatRule GetRule(int ruleid)
		{
			OleDbCommand cmd=CreateCommand();
			cmd.CommandText="SELECT RuleId,Disabled,RuleMode,Expression,Category,SortIndex FROM "+prefix+"Rule WHERE RuleId=@ruleid";
			SetParameter(cmd,"@ruleid",ruleid);
			using(OleDbDataReader dr=cmd.ExecuteReader())
			{
				// A missing rule returns null; RuleId is taken from the argument, not from column
				// 0.
				if(!dr.Read())
					return null;

				AppRule rule=new AppRule();
				rule.RuleId=ruleid;
				rule.Disabled=Convert.ToInt32(dr.GetValue(1))>0;
				rule.Mode=Convert.ToString(dr.GetValue(2));
				rule.Expression=Convert.ToString(dr.GetValue(3));
				rule.Category=Convert.ToString(dr.GetValue(4));
				rule.Sort=Convert.ToInt32(dr.GetValue(5));

				return rule;
			}
		}

        public void CreateRule(IChatRule irule)
		{
            AppRule rule = (AppRule)irule;
			// As in CreateLobby, the caller's object receives the new RuleId before the INSERT
			// runs.
			rule.RuleId=NextIdentity(prefix+"Rule","RuleId");
			OleDbCommand cmd=CreateCommand();
			cmd.CommandText="INSERT INTO "+prefix+"Rule (RuleId,Category,Disabled,RuleMode,Expression,SortIndex) VALUES (@id,@category,@disabled,@mode,@expression,@sort)";
			SetParameter(cmd,"@id",rule.RuleId);
			SetParameter(cmd,"@category",rule.Category);
			SetParameter(cmd,"@disabled",rule.Disabled);
			SetParameter(cmd,"@mode",rule.Mode);
			SetParameter(cmd,"@expression",rule.Expression);
			SetParameter(cmd,"@sort",rule.Sort);
			cmd.ExecuteNonQuery();
		}

        public void DeleteRule(IChatRule irule)
		{
			OleDbCommand cmd=CreateCommand();
			// Deletes by id only; an unknown id affects no row.
			cmd.CommandText="DELETE "+prefix+"Rule WHERE RuleId=@ruleid";
			SetParameter(cmd,"@ruleid",irule.RuleId);
			cmd.ExecuteNonQuery();
		}

        public void UpdateRule(IChatRule irule)
		{
            AppRule rule = (AppRule)irule;
			OleDbCommand cmd=CreateCommand();
			// Overwrites every rule column, keyed by RuleId; the id itself is never changed.
			cmd.CommandText="UPDATE "+prefix+"Rule SET Category=@category,Disabled=@disabled,RuleMode=@mode,Expression=@expression,SortIndex=@sort WHERE RuleId=@ruleid";
			SetParameter(cmd,"@category",rule.Category);
			SetParameter(cmd,"@disabled",rule.Disabled);
			SetParameter(cmd,"@mode",rule.Mode);
			SetParameter(cmd,"@expression",rule.Expression);
			SetParameter(cmd,"@sort",rule.Sort);
			SetParameter(cmd,"@ruleid",rule.RuleId);
			cmd.ExecuteNonQuery();
		}

		#endregion


		#region "Log" methods
		public void LogEvent(ChatPlace place,ChatIdentity user,string category,string message)
		{
			// Messages longer than 3000 characters are dropped without any error. A null message
			// throws NullReferenceException here, before anything else runs.
			if(message.Length>3000)
				return;//exceeds the length of column 'message'

			// SkipEvent, inherited from the base class, can veto the write for this place, user
			// and category.
			if(SkipEvent(place,user,category))
				return ;

			OleDbCommand cmd=CreateCommand();
			cmd.CommandText="INSERT INTO "+prefix+"LogEvent (EventId,EvtTime,Category,Portal,Place,UserName,UserId,Message)"+
				" VALUES (@id,@time,@category,@portal,@place,@username,@userid,@message)";
			// The id is read through NextIdentity while this command is still being prepared, so
			// that reader is closed before the INSERT runs.
			SetParameter(cmd,"@id",NextIdentity(prefix+"LogEvent","EventId"));
			// Uses local time from DateTime.Now, written as a timestamp literal.
			SetParameter(cmd,"@time",DateTime.Now);
			SetParameter(cmd,"@category",category);
			SetParameter(cmd,"@portal",place.Portal.Name);
			SetParameter(cmd,"@place",place.PlaceName);
			// A null user logs NULL for both name and id; the cast to object lets the conditional
			// mix DBNull and a string.
			SetParameter(cmd,"@username",user==null?(object)System.DBNull.Value:user.DisplayName);
			SetParameter(cmd,"@userid",user==null?(object)System.DBNull.Value:user.UniqueId);
			SetParameter(cmd,"@message",message);
			cmd.ExecuteNonQuery();
		}

		public void LogMessage(ChatPlace place, ChatIdentity sender,ChatIdentity target,bool whisper,string text,string html)
		{
			// Writes one chat line. Place and sender must not be null, since their members are
			// read directly; target, text and html may be null and are stored as NULL.
			OleDbCommand cmd=CreateCommand();
			cmd.CommandText="INSERT INTO "+prefix+"LogMessage (MessageId,MsgTime,Location,Place,Sender,SenderId,Target,TargetId,Whisper,IPAddress,Text,Html)"+
				" VALUES (@id,@time,@location,@place,@sendername,@senderid,@targetname,@targetid,@whisper,@ipaddr,@text,@html)";
			SetParameter(cmd,"@id",NextIdentity(prefix+"LogMessage","MessageId"));
			SetParameter(cmd,"@time",DateTime.Now);
			SetParameter(cmd,"@location",place.Location);
			SetParameter(cmd,"@place",place.PlaceName);
			SetParameter(cmd,"@sendername",sender.DisplayName);
			SetParameter(cmd,"@senderid",sender.UniqueId);
			SetParameter(cmd,"@targetname",target==null?(object)System.DBNull.Value:target.DisplayName);
			SetParameter(cmd,"@targetid",target==null?(object)System.DBNull.Value:target.UniqueId);
			// Whisper is stored as the integer 1 or 0, which the readers compare with 1 or test
			// for non-zero.
			SetParameter(cmd,"@whisper",whisper?1:0);
			SetParameter(cmd,"@ipaddr",sender.IPAddress);
			SetParameter(cmd,"@text",text==null?(object)System.DBNull.Value:text);
			SetParameter(cmd,"@html",html==null?(object)System.DBNull.Value:html);
			cmd.ExecuteNonQuery();
		}


		public void LogInstantMessage(ChatIdentity sender,string targetid,string targetname,bool offline,string text,string html)
		{
			// Has the same shape as LogMessage but for direct messages: the target is passed as
			// separate id and name strings, and f_Offline=1 marks the rows that
			// LoadInstantOfflineMessages picks up later.
			OleDbCommand cmd=CreateCommand();
			cmd.CommandText="INSERT INTO "+prefix+"InstantMessage (MessageId,MsgTime,Sender,SenderId,Target,TargetId,f_Offline,IPAddress,Text,Html)"+
				" VALUES (@id,@time,@sendername,@senderid,@targetname,@targetid,@offline,@ipaddr,@text,@html)";
			SetParameter(cmd,"@id",NextIdentity(prefix+"InstantMessage","MessageId"));
			SetParameter(cmd,"@time",DateTime.Now);
			SetParameter(cmd,"@sendername",sender.DisplayName);
			SetParameter(cmd,"@senderid",sender.UniqueId);
			SetParameter(cmd,"@targetname",targetname);
			SetParameter(cmd,"@targetid",targetid);
			SetParameter(cmd,"@offline",offline?1:0);
			SetParameter(cmd,"@ipaddr",sender.IPAddress);
			SetParameter(cmd,"@text",text==null?(object)System.DBNull.Value:text);
			SetParameter(cmd,"@html",html==null?(object)System.DBNull.Value:html);
			cmd.ExecuteNonQuery();
		}

        public ChatMsgData[] LoadChannelHistoryMessages(string channelname, int maxcount, DateTime afterdate)
		{
            ArrayList list = new ArrayList();

            OleDbCommand cmd = CreateCommand();
            // The inner query sorts the newest first, and rownum keeps the first maxcount rows,
            // which are the newest ones; maxcount is written as its integer text, and a value of 0
            // or less matches no rows.
            cmd.CommandText = "SELECT * FROM (SELECT MessageId,MsgTime,Location,SenderId,Sender,TargetId,Target,Whisper,Text,Html FROM " + prefix + "LogMessage" + " WHERE Place=@placename AND MsgTime>=@afterdate ORDER BY MsgTime DESC ) WHERE rownum<=" + maxcount.ToString();
            SetParameter(cmd, "@placename", channelname);
            // The date becomes a timestamp literal, and the bound is inclusive, so messages at
            // exactly afterdate are included.
            SetParameter(cmd, "@afterdate", afterdate);

            using (OleDbDataReader dr = cmd.ExecuteReader())
            {
                while (dr.Read())
                {
                    ChatMsgData data = new ChatMsgData();
                    data.MessageId = Convert.ToInt32(dr.GetValue(0));
                    data.Time = dr.GetDateTime(1);
                    data.Location = Convert.ToString(dr.GetValue(2));
                    data.SenderId = Convert.ToString(dr.GetValue(3));
                    data.Sender = Convert.ToString(dr.GetValue(4));
                    // Target and body columns may be NULL, in which case their properties are left
                    // untouched; the sender columns are always read.
                    if (!dr.IsDBNull(5))
                        data.TargetId = Convert.ToString(dr.GetValue(5));
                    if (!dr.IsDBNull(6))
                        data.Target = Convert.ToString(dr.GetValue(6));
                    if (!dr.IsDBNull(8))
                        data.Text = Convert.ToString(dr.GetValue(8));
                    if (!dr.IsDBNull(9))
                        data.Html = Convert.ToString(dr.GetValue(9));
                    // Only a stored value of exactly 1 counts as a whisper.
                    data.Whisper = Convert.ToInt32(dr.GetValue(7)) == 1;

                    list.Add(data);
                }
            }
            // Reversing turns newest-first into oldest-first: with times t1 to t5 and maxcount 3,
            // the reader yields t5, t4, t3 and the caller gets t3, t4, t5.
            list.Reverse();
            return (ChatMsgData[])list.ToArray(typeof(ChatMsgData));
        }

        public ChatMsgData[] LoadInstantOfflineMessages(string targetid, DateTime time)
        {
            ArrayList list = new ArrayList();

            OleDbCommand cmd = CreateCommand();
            // Only offline rows for this target that are strictly after the given time, with no
            // row limit.
            cmd.CommandText = "SELECT MessageId,MsgTime,SenderId,Sender,TargetId,Target,f_Offline,Text,Html FROM " + prefix + "InstantMessage WHERE f_Offline=1 AND MsgTime>@time AND TargetId=@targetid ORDER BY MsgTime DESC";
            SetParameter(cmd, "@time", time);
            SetParameter(cmd, "@targetid", targetid);
            using (OleDbDataReader dr = cmd.ExecuteReader())
            {
                while (dr.Read())
                {
                    ChatMsgData data = new ChatMsgData();
                    data.MessageId = Convert.ToInt32(dr.GetValue(0));
                    // Instant message rows have no Location column, so the fixed text Messenger is
                    // assigned.
                    data.Location = "Messenger";
                    data.Time = dr.GetDateTime(1);
                    data.SenderId = Convert.ToString(dr.GetValue(2));
                    data.Sender = Convert.ToString(dr.GetValue(3));
                    data.TargetId = Convert.ToString(dr.GetValue(4));
                    data.Target = Convert.ToString(dr.GetValue(5));
                    if (!dr.IsDBNull(7))
                        data.Text = Convert.ToString(dr.GetValue(7));
                    if (!dr.IsDBNull(8))
                        data.Html = Convert.ToString(dr.GetValue(8));
                    data.Offline = Convert.ToInt32(dr.GetValue(6)) == 1;
                    list.Add(data);
                }
            }
            // The same reversal as for channel history, so the caller receives the oldest message
            // first.
            list.Reverse();
            return (ChatMsgData[])list.ToArray(typeof(ChatMsgData));
        }

        public ChatMsgData[] LoadInstantMessages(string ownerid, string targetid, bool offlineOnly, int maxid, int pagesize)
        {
            ArrayList list = new ArrayList();

            // CommandText stays empty while the SetParameter calls below run during building, so
            // those calls only store values; the single ApplyParameters after the text is assigned
            // does all the substitution.
            OleDbCommand cmd = CreateCommand();
            //just load N records

            StringBuilder sb = new StringBuilder();

            sb.Append("SELECT * FROM (SELECT ");
            sb.Append("MessageId,MsgTime,SenderId,Sender,TargetId,Target,f_Offline,Text,Html ");
            sb.Append("From ");
            sb.Append(prefix);
            sb.Append("InstantMessage ");
            sb.Append("WHERE ");

            if (offlineOnly)
            {
                //only search offline messages
                if (maxid < Int32.MaxValue)
                {
                    sb.Append(" MessageId<@maxid AND f_Offline=1 ");
                    SetParameter(cmd, "@maxid", maxid);
                }
                else
                {
                    sb.Append(" f_Offline=1 ");
                }
            }
            else
            {
                if (maxid < Int32.MaxValue)
                {
                    sb.Append(" MessageId<@maxid ");
                    SetParameter(cmd, "@maxid", maxid);
                }
                else
                {
                    //get max limit record
                    sb.Append(" 1=1 ");
                }
            }

            //place limit
            if (ownerid == null || ownerid == "")
            {
                // Party filter: with no owner and no target, every conversation is returned; with
                // only a target, every message the target sent or received; with only an owner,
                // the same for the owner; with both, the messages between the two in either
                // direction. Empty strings count as missing.
                if (targetid == null || targetid == "")
                {
                    //all
                }
                else
                {
                    //get the conversation with targetid
                    sb.Append(" AND ( SenderId=@targetid OR TargetId=@targetid ) ");
                    SetParameter(cmd, "@targetid", targetid);
                }
            }
            else
            {
                //get the conversation between ownerid and targetid
                if (targetid == null || targetid == "")
                {
                    sb.Append(" AND ( SenderId=@ownerid OR TargetId=@ownerid ) ");
                }
                else
                {
                    sb.Append(" AND (  (SenderId=@ownerid AND TargetId=@targetid) OR (SenderId=@targetid AND TargetId=@ownerid) ) ");
                    SetParameter(cmd, "@targetid", targetid);
                }

                SetParameter(cmd, "@ownerid", ownerid);
            }

            // The closing parenthesis ends the inner query, so rownum is applied after the
            // descending sort and keeps the newest rows.
            sb.Append("ORDER BY MsgTime DESC)");
            // A pagesize of 0, a negative value or Int32.MaxValue means no row limit.
            if (pagesize > 0 && pagesize < Int32.MaxValue)
            {
                sb.Append(" WHERE rownum<=");
                sb.Append(pagesize);
            }

            cmd.CommandText = sb.ToString();
            ApplyParameters(cmd);

            using (OleDbDataReader dr = cmd.ExecuteReader())
            {
                while (dr.Read())
                {
                    ChatMsgData data = new ChatMsgData();
                    data.MessageId = Convert.ToInt32(dr.GetValue(0));
                    data.Time = dr.GetDateTime(1);
                    data.SenderId = Convert.ToString(dr.GetValue(2));
                    data.Sender = Convert.ToString(dr.GetValue(3));
                    data.TargetId = Convert.ToString(dr.GetValue(4));
                    data.Target = Convert.ToString(dr.GetValue(5));
                    if (!dr.IsDBNull(7))
                        data.Text = Convert.ToString(dr.GetValue(7));
                    if (!dr.IsDBNull(8))
                        data.Html = Convert.ToString(dr.GetValue(8));
                    data.Offline = Convert.ToInt32(dr.GetValue(6)) == 1;
                    list.Add(data);

                }
            }
            // Unlike the history loaders, this list is not reversed, so results come newest first.
            return (ChatMsgData[])list.ToArray(typeof(ChatMsgData));
        }

        public void DeleteInstantMessages(string ownerid, string targetid)
        {

            OleDbCommand cmd = CreateCommand();

            StringBuilder sb = new StringBuilder();

            sb.Append("DELETE ");
            sb.Append(prefix);
            sb.Append("InstantMessage ");
            // Starts from an always-true condition so each filter can be appended with AND; with
            // no owner and no target, every instant message in the table is deleted.
            sb.Append("WHERE 1=1");

            if (ownerid == null || ownerid == "")
            {
                if (targetid == null || targetid == "")
                {
                    //all
                }
                else
                {
                    //get the conversation with targetid
                    sb.Append(" AND ( SenderId=@targetid OR TargetId=@targetid ) ");
                    SetParameter(cmd, "@targetid", targetid);
                }
            }
            else
            {
                //get the conversation between ownerid and targetid
                if (targetid == null || targetid == "")
                {
                    sb.Append(" AND ( SenderId=@ownerid OR TargetId=@ownerid ) ");
                }
                else
                {
                    sb.Append(" AND (  (SenderId=@ownerid AND TargetId=@targetid) OR (SenderId=@targetid AND TargetId=@ownerid) ) ");
                }

                SetParameter(cmd, "@ownerid", ownerid);
                // When only the owner is given, @targetid is still added, as NULL for a null
                // target, but the text has no such placeholder, so it changes nothing.
                SetParameter(cmd, "@targetid", targetid);
            }

            cmd.CommandText = sb.ToString();
            // The parameters were set before this text existed, so this call is what puts their
            // literals into the DELETE.
            ApplyParameters(cmd);
            cmd.ExecuteNonQuery();
        }
		#endregion



		#region support
        public SupportDepartment[] LoadDepartments()
		{
			ArrayList list=new ArrayList();
			
			OleDbCommand cmd=CreateCommand();
			cmd.CommandText="SELECT DepartmentId,DepartmentName FROM "+prefix+"SupportDepartment";
			// All departments are read and the reader is closed before any agent query runs,
			// because the shared connection is not used for a second command while this reader is
			// open.
			using(OleDbDataReader dr=cmd.ExecuteReader())
			{
				while(dr.Read())
				{
					SupportDepartment dep=new SupportDepartment();
					dep.DepartmentId=Convert.ToInt32(dr.GetValue(0));
					dep.Name=Convert.ToString(dr.GetValue(1));

					list.Add(dep);
				}
			}

			ArrayList agentlist=new ArrayList();
			foreach(SupportDepartment dep in list)
			{
				// The same command is reused for each department: assigning new text brings back
				// the @depid placeholder, and SetParameter replaces the previous department's
				// value before filling it in.
				cmd.CommandText="SELECT AgentUserId FROM "+prefix+"SupportAgent WHERE DepartmentId=@depid";
				SetParameter(cmd,"@depid",dep.DepartmentId);
				using(OleDbDataReader dr=cmd.ExecuteReader())
				{
					while(dr.Read())
					{
						SupportAgent agent=new SupportAgent();
						agent.UserId=Convert.ToString(dr.GetValue(0));
						agent.Department=dep;
						agentlist.Add(agent);
					}
				}
				// A department without agents keeps whatever Agents value SupportDepartment starts
				// with; the list is then replaced so agents do not carry over to the next
				// department.
				if(agentlist.Count>0)
					dep.Agents=(SupportAgent[])agentlist.ToArray(typeof(SupportAgent));
				agentlist=new ArrayList();
			}
            return (SupportDepartment[])list.ToArray(typeof(SupportDepartment));
		}
		
		public void AddDepartment(string name)
		{
			if(name==null)
				throw new ArgumentNullException("name");
			
			OleDbCommand cmd=CreateCommand();
			cmd.CommandText="INSERT INTO "+prefix+"SupportDepartment (DepartmentId,DepartmentName) VALUES (@id,@name)";
			// The id comes from NextIdentity and is not returned to the caller.
			SetParameter(cmd,"@id",NextIdentity(prefix+"SupportDepartment","DepartmentId"));
			SetParameter(cmd,"@name",name);
			cmd.ExecuteNonQuery();
		}

		public void AddAgent(int departmentid,string userid)
		{
			if(userid==null)
				throw new ArgumentNullException("userid");
			
			OleDbCommand cmd=CreateCommand();
			// Inserts one link row; nothing here checks that the department exists or that the
			// pair is not already stored.
			cmd.CommandText="INSERT INTO "+prefix+"SupportAgent (DepartmentId,AgentUserId) VALUES (@depid,@userid)";
			SetParameter(cmd,"@depid",departmentid);
			SetParameter(cmd,"@userid",userid);
			cmd.ExecuteNonQuery();
		}

		public void RemoveDepartment(int departmentid)
		{
			OleDbCommand cmd=CreateCommand();
			// Deletes only the department row; this statement does not touch SupportAgent rows.
			cmd.CommandText="DELETE FROM "+prefix+"SupportDepartment WHERE DepartmentId=@depid";
			SetParameter(cmd,"@depid",departmentid);
			cmd.ExecuteNonQuery();
		}

		public void RenameDepartment(int departmentid,string newname)
		{
			OleDbCommand cmd=CreateCommand();
			cmd.CommandText="UPDATE "+prefix+"SupportDepartment SET DepartmentName=@newname WHERE DepartmentId=@depid";
			// A null name is not rejected and is stored as NULL.
			SetParameter(cmd,"@newname",newname);
			SetParameter(cmd,"@depid",departmentid);
			cmd.ExecuteNonQuery();
		}

		public void RemoveAgent(int departmentid, string userid)
		{
			if(userid==null)
				throw new ArgumentNullException("userid");
			
			OleDbCommand cmd=CreateCommand();
			cmd.CommandText="DELETE FROM "+prefix+"SupportAgent WHERE DepartmentId=@depid AND AgentUserId=@userid";
			SetParameter(cmd,"@depid",departmentid);
			SetParameter(cmd,"@userid",userid);
			cmd.ExecuteNonQuery();
		}

		public void CreateSession(SupportSession session)
		{
			OleDbCommand cmd=CreateCommand();
			
			// The session object receives its new SessionId before the INSERT. DateTime fields
			// become timestamp literals and null strings become NULL.
			session.SessionId=NextIdentity(prefix+"SupportSession","SessionId");
			
			// The statement spans two lines through the embedded line break; each placeholder
			// appears once in VALUES.
			cmd.CommandText="INSERT INTO "+prefix+"SupportSession (SessionId,BeginTime, DepartmentId, AgentUserId, CustomerId, DisplayName, ActiveTime, Email, IPAddress, Culture, Platform, Browser, AgentRating, SessionData,Url,Referrer) \r\nVALUES(@id, @BeginTime, @DepartmentId, @AgentUserId, @CustomerId, @DisplayName, @ActiveTime, @Email, @IPAddress, @Culture, @Platform, @Browser, @AgentRating, @SessionData,@Url,@Referrer)";
			SetParameter(cmd,"@id",session.SessionId);
			SetParameter(cmd,"@BeginTime",session.BeginTime);
			SetParameter(cmd,"@DepartmentId",session.DepartmentId);
			SetParameter(cmd,"@AgentUserId",session.AgentUserId);
			SetParameter(cmd,"@CustomerId",session.CustomerId);
			SetParameter(cmd,"@DisplayName",session.DisplayName);
			SetParameter(cmd,"@ActiveTime",session.ActiveTime);
			SetParameter(cmd,"@Email",session.Email);
			SetParameter(cmd,"@IPAddress",session.IPAddress);
			SetParameter(cmd,"@Culture",session.Culture);
			SetParameter(cmd,"@Platform",session.Platform);
			SetParameter(cmd,"@Browser",session.Browser);
			SetParameter(cmd,"@AgentRating",session.AgentRating);
			SetParameter(cmd,"@SessionData",session.SessionData);
			SetParameter(cmd,"@Url",session.Url);
			SetParameter(cmd,"@Referrer",session.Referrer);
			cmd.ExecuteNonQuery();
		}

		public void UpdateSession(SupportSession session)
		{
			OleDbCommand cmd=CreateCommand();
			
			// Rewrites every column from the object, matched by SessionId; an unknown id changes
			// nothing and raises no error.
			cmd.CommandText="UPDATE "+prefix+"SupportSession SET BeginTime=@BeginTime, DepartmentId=@DepartmentId, AgentUserId=@AgentUserId, CustomerId=@CustomerId, DisplayName=@DisplayName, ActiveTime=@ActiveTime, Email=@Email, IPAddress=@IPAddress, Culture=@Culture, Platform=@Platform, Browser=@Browser, AgentRating=@AgentRating, SessionData=@SessionData,Url=@Url,Referrer=@Referrer WHERE SessionId=@SessionId";
			
			SetParameter(cmd,"@BeginTime",session.BeginTime);
			SetParameter(cmd,"@DepartmentId",session.DepartmentId);
			SetParameter(cmd,"@AgentUserId",session.AgentUserId);
			SetParameter(cmd,"@CustomerId",session.CustomerId);
			SetParameter(cmd,"@DisplayName",session.DisplayName);
			SetParameter(cmd,"@ActiveTime",session.ActiveTime);
			SetParameter(cmd,"@Email",session.Email);
			SetParameter(cmd,"@IPAddress",session.IPAddress);
			SetParameter(cmd,"@Culture",session.Culture);
			SetParameter(cmd,"@Platform",session.Platform);
			SetParameter(cmd,"@Browser",session.Browser);
			SetParameter(cmd,"@AgentRating",session.AgentRating);
			SetParameter(cmd,"@SessionData",session.SessionData);
			SetParameter(cmd,"@Url",session.Url);
			SetParameter(cmd,"@Referrer",session.Referrer);
			SetParameter(cmd,"@SessionId",session.SessionId);	
		
			cmd.ExecuteNonQuery();
		}
		
		private SupportSession[] LoadSessions(OleDbCommand cmd)
		{
			ArrayList list=new ArrayList();
			// Runs a command whose text already holds final literals. Columns are read by name, so
			// every query passed in must return each named column.
			using(OleDbDataReader dr=cmd.ExecuteReader())
			{
				while(dr.Read())
				{
					SupportSession session=new SupportSession();
					session.SessionId=Convert.ToInt32(dr["SessionId"]);
					// BeginTime, ActiveTime and CustomerId are cast directly and throw
					// InvalidCastException when NULL. Columns read with ToString() give an empty
					// string for NULL, and the columns read with 'as string' give null.
					session.BeginTime=(DateTime)dr["BeginTime"];
					session.DepartmentId=Convert.ToInt32(dr["DepartmentId"]);
					session.AgentUserId=dr["AgentUserId"].ToString();
					session.CustomerId=(string)dr["CustomerId"];
					session.DisplayName=dr["DisplayName"].ToString();
					session.ActiveTime=(DateTime)dr["ActiveTime"];
					session.Email=dr["Email"].ToString();
					session.IPAddress=dr["IPAddress"].ToString();
					session.Culture=dr["Culture"].ToString();
					session.Platform=dr["Platform"].ToString();
					session.Browser=dr["Browser"].ToString();
					session.AgentRating=Convert.ToInt32(dr["AgentRating"]);
					session.SessionData=dr["SessionData"] as string;
					session.Url=dr["Url"] as string;
					session.Referrer=dr["Referrer"] as string;
					list.Add(session);
				}
			}
			return (SupportSession[])list.ToArray(typeof(SupportSession));
		}

        public SupportSession SelectSession(string sessionid)
        {
            OleDbCommand cmd = CreateCommand();

            cmd.CommandText = "SELECT * FROM " + prefix + "SupportSession WHERE SessionId=@SessionId";
            // The id arrives as a string and is therefore written as a quoted literal, leaving the
            // database to compare it with the SessionId column.
            SetParameter(cmd, "@SessionId", sessionid);

            SupportSession[] sessions = LoadSessions(cmd);
            // Zero matching rows, or more than one, return null.
            if (sessions.Length == 1)
                return sessions[0];
            return null;
        }

        public SupportSession GetLastSession(string customerid)
        {
            OleDbCommand cmd = CreateCommand();

            // The inner query sorts by SessionId descending and rownum<=1 keeps only the highest
            // id for the customer; since ids come from NextIdentity, that is the most recently
            // created session.
            cmd.CommandText = "SELECT * FROM (SELECT * FROM " + prefix + "SupportSession WHERE CustomerId=@CustomerId ORDER BY SessionId DESC) WHERE rownum<=1";
            SetParameter(cmd, "@CustomerId", customerid);

            SupportSession[] sessions = LoadSessions(cmd);
            if (sessions.Length == 1)
                return sessions[0];
            return null;
        }
        
        public SupportSession[] LoadCustomerSessions(string customerid)
		{
			OleDbCommand cmd=CreateCommand();
			
			// Sessions come oldest first, by SessionId ascending.
			cmd.CommandText="SELECT * FROM "+prefix+"SupportSession WHERE CustomerId=@CustomerId ORDER BY SessionID ASC";
			
			SetParameter(cmd,"@CustomerId",customerid);

			return LoadSessions(cmd);
		}
		
		public int GetCustomerSessionCount(string customerid)
		{
			OleDbCommand cmd=CreateCommand();
			
			cmd.CommandText="SELECT COUNT(*) FROM "+prefix+"SupportSession WHERE CustomerId=@CustomerId";
			
			SetParameter(cmd,"@CustomerId",customerid);
			// ExecuteScalar returns the single COUNT(*) value, and Convert.ToInt32 accepts
			// whatever numeric type the provider uses for it.
			return Convert.ToInt32(cmd.ExecuteScalar());
		}
		
		public SupportSession[] LoadAgentSessions(string agentid)
		{
			OleDbCommand cmd=CreateCommand();
			
			// All sessions handled by the agent, oldest first.
			cmd.CommandText="SELECT * FROM "+prefix+"SupportSession WHERE AgentUserId=@AgentUserId ORDER BY SessionID ASC";
			
			SetParameter(cmd,"@AgentUserId",agentid);

			return LoadSessions(cmd);
		}

		public void DeleteAgentSessions(DateTime start, DateTime endtime, string agentid, string departmentid, string customer, string email, string ipaddr, string culture)
		{
			OleDbCommand cmd=CreateCommand();
			
			StringBuilder sb=new StringBuilder();
			// BeginTime must fall within start and endtime, both inclusive. Each non-empty filter
			// adds one AND clause, and null or empty filters are ignored.
			sb.Append("DELETE ").Append(prefix).Append("SupportSession WHERE BeginTime>=@start AND BeginTime<=@endtime");
			
			// These calls run before CommandText is set, so they only store values; the
			// ApplyParameters call after the text is assigned fills them in.
			SetParameter(cmd,"@start",start);
			SetParameter(cmd,"@endtime",endtime);

			if(agentid!=null && agentid!="")
			{
				sb.Append(" AND AgentUserId=@agentid");
				SetParameter(cmd,"@agentid",agentid);
			}
			
			if(departmentid!=null && departmentid!="")
			{
				sb.Append(" AND DepartmentId=@departmentid");
				// departmentid is a string, so it becomes a quoted literal.
				SetParameter(cmd,"@departmentid",departmentid);
			}
			
			if(customer!=null && customer!="")
			{
				sb.Append(" AND DisplayName LIKE @customer");
				// Matches a substring, so ann becomes LIKE '%ann%'; any % or _ in the caller's
				// text keeps its LIKE meaning.
				SetParameter(cmd,"@customer","%"+customer+"%");
			}

			if(email!=null && email!="")
			{
				sb.Append(" AND Email LIKE @email");
				SetParameter(cmd,"@email","%"+email+"%");
			}

			if(ipaddr!=null && ipaddr!="")
			{
				sb.Append(" AND IPAddress LIKE @ipaddr");
				SetParameter(cmd,"@ipaddr","%"+ipaddr+"%");
			}

			if(culture!=null && culture!="")
			{
				sb.Append(" AND Culture LIKE @culture");
				SetParameter(cmd,"@culture","%"+culture+"%");
			}
			
			cmd.CommandText=sb.ToString();
			ApplyParameters(cmd);
			
			cmd.ExecuteNonQuery();
		}


		public SupportSession[] SearchAgentSessions(DateTime start, DateTime endtime, string agentid, string departmentid, string customer, string email, string ipaddr, string culture)
		{
			OleDbCommand cmd=CreateCommand();
			
			StringBuilder sb=new StringBuilder();
			// Uses the same filters and inclusive date range as DeleteAgentSessions but selects
			// the rows, sorted oldest session first, and builds them through LoadSessions.
			sb.Append("SELECT * FROM ").Append(prefix).Append("SupportSession WHERE BeginTime>=@start AND BeginTime<=@endtime");
			
			SetParameter(cmd,"@start",start);
			SetParameter(cmd,"@endtime",endtime);

			if(agentid!=null && agentid!="")
			{
				sb.Append(" AND AgentUserId=@agentid");
				SetParameter(cmd,"@agentid",agentid);
			}
			
			if(departmentid!=null && departmentid!="")
			{
				sb.Append(" AND DepartmentId=@departmentid");
				SetParameter(cmd,"@departmentid",departmentid);
			}
			
			if(customer!=null && customer!="")
			{
				sb.Append(" AND DisplayName LIKE @customer");
				SetParameter(cmd,"@customer","%"+customer+"%");
			}

			if(email!=null && email!="")
			{
				sb.Append(" AND Email LIKE @email");
				SetParameter(cmd,"@email","%"+email+"%");
			}

			if(ipaddr!=null && ipaddr!="")
			{
				sb.Append(" AND IPAddress LIKE @ipaddr");
				SetParameter(cmd,"@ipaddr","%"+ipaddr+"%");
			}

			if(culture!=null && culture!="")
			{
				sb.Append(" AND Culture LIKE @culture");
				SetParameter(cmd,"@culture","%"+culture+"%");
			}
			
			sb.Append(" ORDER BY SessionID ASC");
			
			
			cmd.CommandText=sb.ToString();
			ApplyParameters(cmd);

			return LoadSessions(cmd);
		}


		public void UpdateFeedback(SupportFeedback feedback)
		{
			OleDbCommand cmd=CreateCommand();
			
			// Overwrites every feedback column, keyed by FeedbackId; the Comment property maps to
			// the f_Comment column.
			cmd.CommandText="UPDATE "+prefix+"SupportFeedback SET FbTime=@FbTime,CustomerId=@CustomerId,Name=@Name,DisplayName=@DisplayName,Email=@Email,Title=@Title,Content=@Content,f_Comment=@f_Comment,CommentBy=@CommentBy WHERE FeedbackId=@FeedbackId";
			
			SetParameter(cmd,"@FbTime",feedback.FbTime);
			SetParameter(cmd,"@CustomerId",feedback.CustomerId);
			SetParameter(cmd,"@Name",feedback.Name);
			SetParameter(cmd,"@DisplayName",feedback.DisplayName);
			SetParameter(cmd,"@Email",feedback.Email);
			SetParameter(cmd,"@Title",feedback.Title);
			SetParameter(cmd,"@Content",feedback.Content);
			SetParameter(cmd,"@f_Comment",feedback.Comment);
			SetParameter(cmd,"@CommentBy",feedback.CommentBy);
			SetParameter(cmd,"@FeedbackId",feedback.FeedbackId);	
		
			cmd.ExecuteNonQuery();
		}

		public void AddFeedback(SupportFeedback feedback)
		{
            // The new id is written back to the caller's object before the INSERT.
            feedback.FeedbackId = NextIdentity(prefix + "SupportFeedback", "FeedbackId");
            OleDbCommand cmd = CreateCommand();

            cmd.CommandText = "INSERT INTO " + prefix + "SupportFeedback (FeedbackId,FbTime,CustomerId,Name,DisplayName,Email,Title,Content,f_Comment,CommentBy) VALUES (@id,@FbTime,@CustomerId,@Name,@DisplayName,@Email,@Title,@Content,@f_Comment,@CommentBy)";
			SetParameter(cmd,"@id",feedback.FeedbackId);
			SetParameter(cmd,"@FbTime",feedback.FbTime);
			SetParameter(cmd,"@CustomerId",feedback.CustomerId);
			SetParameter(cmd,"@Name",feedback.Name);
			SetParameter(cmd,"@DisplayName",feedback.DisplayName);
			SetParameter(cmd,"@Email",feedback.Email);
			SetParameter(cmd,"@Title",feedback.Title);
			SetParameter(cmd,"@Content",feedback.Content);
			SetParameter(cmd,"@f_Comment",feedback.Comment);
			SetParameter(cmd,"@CommentBy",feedback.CommentBy);
			try
			{
				cmd.ExecuteNonQuery();
			}
			catch(Exception ex)
			{
				// A failure is rethrown as a plain Exception whose message holds the driver's text
				// and the final SQL with all values inlined; the original exception is not
				// attached as the inner exception.
				throw new Exception(ex.Message+" : "+cmd.CommandText);
			}
		}
		
		public SupportFeedback[] LoadFeedbacks(bool history)
		{
			OleDbCommand cmd=CreateCommand();
			
			// With history false, only rows whose CommentBy is NULL are loaded, meaning feedback
			// that has not been commented on; with true, all rows are loaded. Either way they are
			// sorted by FeedbackId ascending.
			cmd.CommandText="SELECT * FROM "+prefix+"SupportFeedback "+(history?"":"WHERE CommentBy IS NULL")+" ORDER BY FeedbackId ASC";
			
			ArrayList list=new ArrayList();
			using(OleDbDataReader dr=cmd.ExecuteReader())
			{
				while(dr.Read())
				{
                    SupportFeedback feedback = new SupportFeedback();
                    feedback.FeedbackId = Convert.ToInt32(dr["FeedbackId"]);
                    // FbTime is cast directly and throws when NULL; CustomerId, f_Comment and
                    // CommentBy use 'as string' and give null for NULL.
                    feedback.FbTime = (DateTime)dr["FbTime"];
                    feedback.Name = dr["Name"].ToString();
                    feedback.DisplayName = dr["DisplayName"].ToString();
                    feedback.CustomerId = dr["CustomerId"] as string;
                    feedback.Email = dr["Email"].ToString();
                    feedback.Title = dr["Title"].ToString();
                    feedback.Content = dr["Content"].ToString();
                    feedback.Comment = dr["f_Comment"] as string;
                    feedback.CommentBy = dr["CommentBy"] as string;
					list.Add(feedback);
				}
			}
			return (SupportFeedback[])list.ToArray(typeof(SupportFeedback));
		}
		
		public SupportFeedback LoadFeedback(int feedbackid)
		{
			OleDbCommand cmd=CreateCommand();
			
			cmd.CommandText="SELECT * FROM "+prefix+"SupportFeedback WHERE FeedbackId=@FeedbackId";
			
			SetParameter(cmd,"@FeedbackId",feedbackid);

			using(OleDbDataReader dr=cmd.ExecuteReader())
			{
				// No matching row returns null.
				if(dr.Read())
				{
					SupportFeedback feedback=new SupportFeedback();
					feedback.FeedbackId=Convert.ToInt32(dr["FeedbackId"]);
					feedback.FbTime=(DateTime)dr["FbTime"];
					feedback.Name=dr["Name"].ToString();
					feedback.DisplayName=dr["DisplayName"].ToString();
					feedback.CustomerId=dr["CustomerId"] as string;
					feedback.Email=dr["Email"].ToString();
					feedback.Title=dr["Title"].ToString();
					feedback.Content=dr["Content"].ToString();
					feedback.Comment=dr["f_Comment"] as string;
					feedback.CommentBy=dr["CommentBy"] as string;
					return feedback;
				}
			}
				
			return null;
		}
		
		public void DeleteFeedback(int feedbackid)
		{
			OleDbCommand cmd=CreateCommand();
			
			cmd.CommandText="DELETE FROM "+prefix+"SupportFeedback WHERE FeedbackId=@FeedbackId";
			
			SetParameter(cmd,"@FeedbackId",feedbackid);

			cmd.ExecuteNonQuery();
		}

		
		public void LogSupportMessage(ChatPlace place, SupportSession session,string type,ChatIdentity sender,ChatIdentity target,string text,string html)
		{
			// Stores one support chat line under the session's id. Text and html go straight to
			// SetParameter, which writes NULL for null values.
			OleDbCommand cmd=CreateCommand();
			cmd.CommandText="INSERT INTO "+prefix+"SupportMessage (MessageId,MsgTime,SessionId,MsgType,Sender,SenderId,Target,TargetId,Text,Html)"+
				" VALUES (@id,@time,@sessionid,@msgtype,@sendername,@senderid,@targetname,@targetid,@text,@html)";
			SetParameter(cmd,"@id",NextIdentity(prefix+"SupportMessage","MessageId"));
			SetParameter(cmd,"@time",DateTime.Now);
			SetParameter(cmd,"@sessionid",session.SessionId);
			SetParameter(cmd,"@msgtype",type);
			SetParameter(cmd,"@sendername",sender.DisplayName);
			SetParameter(cmd,"@senderid",sender.UniqueId);
			SetParameter(cmd,"@targetname",target==null?(object)System.DBNull.Value:target.DisplayName);
			SetParameter(cmd,"@targetid",target==null?(object)System.DBNull.Value:target.UniqueId);
			SetParameter(cmd,"@text",text);
			SetParameter(cmd,"@html",html);
			cmd.ExecuteNonQuery();
		}

        public ChatMsgData[] LoadSessionMessages(int sessionid)
        {
            ArrayList list = new ArrayList();

            OleDbCommand cmd = CreateCommand();
            // The query reads in ascending MessageID order.
            cmd.CommandText = "SELECT MessageId,MsgTime,SenderId,Sender,TargetId,Target,Text,Html FROM " + prefix + "SupportMessage" + " WHERE SessionId=@SessionId ORDER BY MessageID ASC";
            SetParameter(cmd, "@SessionId", sessionid);

            using (OleDbDataReader dr = cmd.ExecuteReader())
            {
                while (dr.Read())
                {
                    ChatMsgData data = new ChatMsgData();
                    data.MessageId = Convert.ToInt32(dr.GetValue(0));
                    data.Time = dr.GetDateTime(1);
                    data.SenderId = Convert.ToString(dr.GetValue(2));
                    data.Sender = Convert.ToString(dr.GetValue(3));
                    if (!dr.IsDBNull(4))
                        data.TargetId = Convert.ToString(dr.GetValue(4));
                    if (!dr.IsDBNull(5))
                        data.Target = Convert.ToString(dr.GetValue(5));
                    if (!dr.IsDBNull(6))
                        data.Text = Convert.ToString(dr.GetValue(6));
                    if (!dr.IsDBNull(7))
                        data.Html = Convert.ToString(dr.GetValue(7));

                    list.Add(data);
                }
            }
            // Reversing the ascending read makes the returned array newest first, the opposite of
            // what LoadChannelHistoryMessages returns.
            list.Reverse();
            return (ChatMsgData[])list.ToArray(typeof(ChatMsgData));
        }

        public virtual string GetCustomerData(string userid)
        {
            if (userid == null)
                throw new ArgumentNullException("userid");

            OleDbCommand cmd = CreateCommand();
            cmd.CommandText = "SELECT CustomerData FROM " + prefix + "SupportCustomer WHERE CustomerId=@userid";
            SetParameter(cmd, "@userid", userid);
            using (OleDbDataReader dr = cmd.ExecuteReader())
            {
                if (dr.Read())
                {
                    // A stored NULL and a missing row both return null.
                    if (dr.IsDBNull(0))
                        return null;
                    return Convert.ToString(dr.GetValue(0));
                }
            }

            return null;
        }

        public virtual void SetCustomerData(string userid, string value)
        {
            if (userid == null)
                throw new ArgumentNullException("userid");

            OleDbCommand cmd = CreateCommand();
            // A null value deletes the customer's row; any other value updates the row, and one is
            // inserted when the update matched nothing.
            if (value == null)
            {
                // Here the parameters are set before the text, so each statement needs its own
                // ApplyParameters call after its CommandText is assigned.
                SetParameter(cmd, "@userid", userid);
                cmd.CommandText = "DELETE " + prefix + "SupportCustomer WHERE CustomerId=@userid";
                ApplyParameters(cmd);
                cmd.ExecuteNonQuery();
            }
            else
            {
                SetParameter(cmd, "@value", value);
                SetParameter(cmd, "@userid", userid);
                cmd.CommandText = "UPDATE " + prefix + "SupportCustomer SET CustomerData=@value WHERE CustomerId=@userid";
                ApplyParameters(cmd);
                int countupdated = cmd.ExecuteNonQuery();
                if (countupdated == 0)
                {
                    cmd.CommandText = "INSERT INTO " + prefix + "SupportCustomer (CustomerData,CustomerId) VALUES (@value,@userid)";
                    ApplyParameters(cmd);
                    cmd.ExecuteNonQuery();
                }
            }
        }
		#endregion

		
		public void DeleteMessagesBeforeDays(int days)
		{
			// The cutoff is the local time now minus days: with days=30, support, instant and
			// channel messages older than 30 days are deleted, and a negative value moves the
			// cutoff into the future.
			DateTime dtExpire=DateTime.Now.AddDays(-days);
			OleDbCommand cmd=CreateCommand();
			// One parameter serves all three statements; each new CommandText brings back @date,
			// which the ApplyParameters call after it fills in.
			SetParameter(cmd,"@date",dtExpire);
			cmd.CommandText="DELETE FROM "+prefix+"SupportMessage WHERE MsgTime<@date";
			ApplyParameters(cmd);
			cmd.ExecuteNonQuery();
			cmd.CommandText="DELETE FROM "+prefix+"InstantMessage WHERE MsgTime<@date";
			ApplyParameters(cmd);
			cmd.ExecuteNonQuery();
			cmd.CommandText="DELETE FROM "+prefix+"LogMessage WHERE MsgTime<@date";
			ApplyParameters(cmd);
			cmd.ExecuteNonQuery();
		}

        public ChatMsgData[] GetMessages(string location, string placename, int pagesize, int pageindex, out int totalcount)
        {
            if (location == null)
            {
                // A null location returns an empty page with totalcount 0.
                totalcount = 0;
                return new ChatMsgData[0];
            }

            // The location is compared in lower case, and the lower-cased value is also what the
            // Location filter uses for the channel log.
            location = location.ToLower();
            string tablename;
            // Obsolete support, try to find Support/Messenger messages in main log...
            if (location == "messenger")
            {
                // The messenger and support locations read their own tables and drop both filters,
                // so every row of that table is counted.
                tablename = "InstantMessage";
                location = null;
                placename = null;
            }
            else if (location == "support")
            {
                tablename = "SupportMessage";
                location = null;
                placename = null;
            }
            else
            {
                tablename = "LogMessage";
            }

            OleDbCommand cmd = CreateCommand();
            cmd.CommandText = "SELECT MessageId FROM " + prefix + tablename;
            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT MessageId FROM ").Append(prefix).Append(tablename);

            ArrayList where = new ArrayList();

            if (location != null)
            {
                // The text at this point has no placeholders, so these calls only store values;
                // the WHERE clause assembled below is filled in after it is assigned to the
                // command.
                SetParameter(cmd, "@location", location);
                where.Add("Location=@location");
            }

            if (placename != null)
            {
                SetParameter(cmd, "@placename", placename);
                where.Add("Place=@placename");
            }

            if (where.Count != 0)
            {
                // Clauses are joined with WHERE for the first and AND after it, so both filters
                // give WHERE Location=@location AND Place=@placename.
                for (int i = 0; i < where.Count; i++)
                {
                    if (i == 0)
                    {
                        sb.Append(" WHERE ");
                    }
                    else
                    {
                        sb.Append(" AND ");
                    }
                    sb.Append(where[i]);
                }
            }

            //first we should get totalcount
            ArrayList ids = new ArrayList();
            cmd.CommandText = sb.ToString();
            ApplyParameters(cmd);
            // All matching ids are read into memory; their count becomes totalcount, and the page
            // is cut from this list in the order the database returns, since no ORDER BY is given.
            using (OleDbDataReader dr = cmd.ExecuteReader())
            {
                while (dr.Read())
                    ids.Add(Convert.ToInt32(dr.GetValue(0)));
            }
            totalcount = ids.Count;

            sb = new StringBuilder();
            sb.Append("SELECT * FROM ").Append(prefix).Append(tablename);
            sb.Append(" WHERE MessageId IN (");

            // Page bounds: pageindex 2 with pagesize 10 takes ids[20] to ids[29], stopping early
            // at the end of the list, and a page past the end takes no ids.
            int startpos = pageindex * pagesize;
            int endpos = startpos + pagesize;
            for (int i = startpos; i < endpos && i < ids.Count; i++)
            {
                sb.Append(ids[i]).Append(",");
            }
            // The trailing 0 closes the list after the last comma and keeps the IN list valid when
            // no id was taken, as in IN (21,22,0) or IN (0).
            sb.Append("0)");

            ArrayList result = new ArrayList();
            cmd.CommandText = sb.ToString();
            ApplyParameters(cmd);
            using (OleDbDataReader dr = cmd.ExecuteReader())
            {
                // InstantMessage and SupportMessage rows have no Location, Place or Whisper
                // columns in the INSERTs above; those lookups report -1 and the matching
                // properties are skipped.
                int ordLocation = SafeGetOrdinal(dr, "Location");
                int ordPlace = SafeGetOrdinal(dr, "Place");
                int ordWhisper = SafeGetOrdinal(dr, "Whisper");

                while (dr.Read())
                {
                    ChatMsgData data = new ChatMsgData();
                    data.MessageId = Convert.ToInt32(dr.GetValue(0));
                    // The columns every message table shares are read by name; Convert.ToString
                    // turns NULL into an empty string.
                    data.Text = Convert.ToString(dr["Text"]);
                    data.Html = Convert.ToString(dr["Html"]);
                    data.Sender = Convert.ToString(dr["Sender"]);
                    data.SenderId = Convert.ToString(dr["SenderId"]);
                    data.Target = Convert.ToString(dr["Target"]);
                    data.TargetId = Convert.ToString(dr["TargetId"]);
                    data.Time = Convert.ToDateTime(dr["MsgTime"]);
                    if (ordLocation != -1) data.Location = dr.GetString(ordLocation);
                    if (ordPlace != -1) data.PlaceName = dr.GetString(ordPlace);
                    if (ordWhisper != -1) data.Whisper = Convert.ToInt32(dr.GetValue(ordWhisper)) != 0;
                    result.Add(data);
                }
            }
            // The rows of the page come in whatever order the IN query returns.
            return (ChatMsgData[])result.ToArray(typeof(ChatMsgData));
        }

        private static int SafeGetOrdinal(OleDbDataReader reader, string name)
        {
            // GetOrdinal throws when the column is absent, and any exception from it is mapped to
            // -1.
            try { return reader.GetOrdinal(name); }
            catch { return -1; }
        }
    }
}
