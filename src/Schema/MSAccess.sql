-- Tables of MSAccessDataProvider (Jet/ACE SQL, one statement at a time), with the table prefix "ZalroRio_"
-- of the default configuration (each name is the configured prefix + the suffix the provider appends).
CREATE TABLE ZalroRio_Settings (SettingName TEXT(200) NOT NULL PRIMARY KEY, SettingData MEMO);
CREATE TABLE ZalroRio_User (UserId TEXT(200) NOT NULL PRIMARY KEY, DisplayName TEXT(200), Description MEMO,
	ServerProperties MEMO, PublicProperties MEMO, PrivateProperties MEMO, BuildinContacts MEMO, BuildinIgnores MEMO);
CREATE TABLE ZalroRio_Portal (PortalName TEXT(200) NOT NULL PRIMARY KEY, Properties MEMO);
CREATE TABLE ZalroRio_Lobby (LobbyId COUNTER NOT NULL PRIMARY KEY, Title MEMO, Topic MEMO, Announcement MEMO,
	MaxOnlineCount LONG, Locked BIT, AllowAnonymous BIT, [Password] TEXT(200), Description MEMO, Integration MEMO, ManagerList MEMO,
	MaxIdleMinute LONG, AutoAwayMinute LONG, HistoryCount LONG, HistoryDay LONG, SortIndex LONG);
CREATE TABLE ZalroRio_Rule (RuleId COUNTER NOT NULL PRIMARY KEY, Disabled BIT, RuleMode TEXT(50), Expression MEMO, Category TEXT(50), SortIndex LONG);
CREATE TABLE ZalroRio_LogEvent (EvtTime DATETIME, Category TEXT(100), Portal TEXT(200), Place TEXT(200), UserName TEXT(200), UserId TEXT(200), Message MEMO);
CREATE TABLE ZalroRio_LogMessage (MessageId COUNTER NOT NULL PRIMARY KEY, MsgTime DATETIME, Location TEXT(50), Place TEXT(200),
	Sender TEXT(200), SenderId TEXT(200), Target TEXT(200), TargetId TEXT(200), Whisper LONG, IPAddress TEXT(50), [Text] MEMO, Html MEMO);
CREATE TABLE ZalroRio_InstantMessage (MessageId COUNTER NOT NULL PRIMARY KEY, MsgTime DATETIME, Sender TEXT(200), SenderId TEXT(200),
	Target TEXT(200), TargetId TEXT(200), Offline LONG, IPAddress TEXT(50), [Text] MEMO, Html MEMO);
CREATE TABLE ZalroRio_SupportDepartment (DepartmentId COUNTER NOT NULL PRIMARY KEY, DepartmentName TEXT(200));
CREATE TABLE ZalroRio_SupportAgent (DepartmentId LONG, AgentUserId TEXT(200));
CREATE TABLE ZalroRio_SupportSession (SessionId COUNTER NOT NULL PRIMARY KEY, BeginTime DATETIME, DepartmentId LONG, AgentUserId TEXT(200),
	CustomerId TEXT(200), DisplayName TEXT(200), ActiveTime DATETIME, Email TEXT(200), IPAddress TEXT(50), Culture TEXT(50),
	Platform TEXT(200), Browser TEXT(200), AgentRating LONG, SessionData MEMO, Url MEMO, Referrer MEMO);
CREATE TABLE ZalroRio_SupportFeedback (FeedbackId COUNTER NOT NULL PRIMARY KEY, FbTime DATETIME, CustomerId TEXT(200), Name TEXT(200),
	DisplayName TEXT(200), Email TEXT(200), Title MEMO, Content MEMO, Comment MEMO, CommentBy TEXT(200));
CREATE TABLE ZalroRio_SupportMessage (MessageId COUNTER NOT NULL PRIMARY KEY, MsgTime DATETIME, SessionId LONG, MsgType TEXT(50),
	Sender TEXT(200), SenderId TEXT(200), Target TEXT(200), TargetId TEXT(200), [Text] MEMO, Html MEMO);
CREATE TABLE ZalroRio_SupportCustomer (CustomerId TEXT(200) NOT NULL PRIMARY KEY, CustomerData MEMO);
