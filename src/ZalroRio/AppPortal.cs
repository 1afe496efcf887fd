using System;
using System.Configuration;

namespace ZalroRio
{
	/// <summary>
	/// The application's portal. Its provider is named by the setting "ZalroRio.ExampleDatabaseType"
	/// (name or number of ExampleDatabaseType), opened with "ZalroRio.ConnectionString" and
	/// "ZalroRio.TablePrefix".
	/// </summary>
	public class AppPortal : ChatPortal
	{
		private IAppDataProvider _provider;

		public AppPortal(string name) : base(name)
		{
		}

		protected override ChatDataManager CreateDataManagerInstance()
		{
			string type = ConfigurationSettings.AppSettings["ZalroRio.ExampleDatabaseType"];
			string connstr = ConfigurationSettings.AppSettings["ZalroRio.ConnectionString"];
			string prefix = ConfigurationSettings.AppSettings["ZalroRio.TablePrefix"];
			switch ((ExampleDatabaseType)Enum.Parse(typeof(ExampleDatabaseType), type == null ? "SqlServer" : type, true))
			{
				case ExampleDatabaseType.OracleOleDb:
					_provider = new OracleOleDbDataProvider(this, connstr, prefix);
					break;
				case ExampleDatabaseType.MSAccess:
					_provider = new MSAccessDataProvider(this, connstr, prefix);
					break;
				default:
					_provider = new SqlServerDataProvider(this, connstr, prefix);
					break;
			}
			return new ChatDataManager(this, _provider);
		}

		protected override ChatConnection CreateConnectionInstance(ChatIdentity identity)
		{
			return new AppWebConnection(this, identity);
		}

		protected override ChatMessenger CreateMessengerInstance()
		{
			return new AppMessenger(this);
		}

		/// <summary>
		/// "Lobby-&lt;id&gt;" opens the lobby with that id, if it exists.
		/// </summary>
		public override ChatChannel CreateChannel(string name)
		{
			if (name.StartsWith("Lobby-", StringComparison.OrdinalIgnoreCase))
			{
				int lobbyid;
				AppLobby lobby = null;
				if (Int32.TryParse(name.Substring(6), out lobbyid))
				{
					lobby = (AppLobby)DataManager.GetLobby(lobbyid);
				}
				return lobby == null ? null : new AppLobbyChannel(this, name, lobby);
			}
			if (String.Compare(name, "GlobalChannel", true) == 0)
			{
				return new AppGlobalChannel(this, name);
			}
			return base.CreateChannel(name);
		}

		/// <summary>
		/// Under the portal's lock, as the scheduler maintains it: what the places queued, their
		/// PLACEREMOVED events too, is written before the provider closes.
		/// </summary>
		public override void Dispose()
		{
			lock (this)
			{
				base.Dispose();
				DataManager.Maintain();
				if (_provider != null)
				{
					_provider.Dispose();
				}
			}
		}
	}
}
