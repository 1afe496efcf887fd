-- Tables of OracleOleDbDataProvider, with the table prefix "ZalroRio_" of the default configuration
-- (each name is the configured prefix + the suffix the provider appends). The provider numbers new
-- rows itself (MAX + 1). NUMBER(9) reads back as a 32-bit integer; NUMBER(1) holds the 0/1 flags.
CREATE TABLE ZalroRio_Settings (SettingName NVARCHAR2(200) NOT NULL PRIMARY KEY, SettingData NCLOB);
CREATE TABLE ZalroRio_User (UserId NVARCHAR2(200) NOT NULL PRIMARY KEY, DisplayName NVARCHAR2(200), Description NCLOB,
	ServerProperties NCLOB, PublicProperties NCLOB, PrivateProperties NCLOB, BuildinContacts NCLOB, BuildinIgnores NCLOB);
CREATE TABLE ZalroRio_Portal (PortalName NVARCHAR2(200) NOT NULL PRIMARY KEY, Properties NCLOB);
CREATE TABLE ZalroRio_Lobby (LobbyId NUMBER(9) NOT NULL PRIMARY KEY, Title NCLOB, Topic NCLOB, Announcement NCLOB,
	MaxOnlineCount NUMBER(9), Locked NUMBER(1), AllowAnonymous NUMBER(1), Password NVARCHAR2(200), Description NCLOB, Integration NCLOB, ManagerList NCLOB,
	MaxIdleMinute NUMBER(9), AutoAwayMinute NUMBER(9), HistoryCount NUMBER(9), HistoryDay NUMBER(9), SortIndex NUMBER(9));
CREATE TABLE ZalroRio_Rule (RuleId NUMBER(9) NOT NULL PRIMARY KEY, Disabled NUMBER(1), RuleMode NVARCHAR2(50), Expression NCLOB, Category NVARCHAR2(50), SortIndex NUMBER(9));
CREATE TABLE ZalroRio_LogEvent (EventId NUMBER(9) NOT NULL PRIMARY KEY, EvtTime TIMESTAMP, Category NVARCHAR2(100), Portal NVARCHAR2(200), Place NVARCHAR2(200),
	UserName NVARCHAR2(200), UserId NVARCHAR2(200), Message NCLOB);
CREATE TABLE ZalroRio_LogMessage (MessageId NUMBER(9) NOT NULL PRIMARY KEY, MsgTime TIMESTAMP, Location NVARCHAR2(50), Place NVARCHAR2(200),
	Sender NVARCHAR2(200), SenderId NVARCHAR2(200), Target NVARCHAR2(200), TargetId NVARCHAR2(200), Whisper NUMBER(9), IPAddress NVARCHAR2(50), Text NCLOB, Html NCLOB);
CREATE TABLE ZalroRio_InstantMessage (MessageId NUMBER(9) NOT NULL PRIMARY KEY, MsgTime TIMESTAMP, Sender NVARCHAR2(200), SenderId NVARCHAR2(200),
	Target NVARCHAR2(200), TargetId NVARCHAR2(200), f_Offline NUMBER(9), IPAddress NVARCHAR2(50), Text NCLOB, Html NCLOB);
CREATE TABLE ZalroRio_SupportDepartment (DepartmentId NUMBER(9) NOT NULL PRIMARY KEY, DepartmentName NVARCHAR2(200));
CREATE TABLE ZalroRio_SupportAgent (DepartmentId NUMBER(9), AgentUserId NVARCHAR2(200));
CREATE TABLE ZalroRio_SupportSession (SessionId NUMBER(9) NOT NULL PRIMARY KEY, BeginTime TIMESTAMP, DepartmentId NUMBER(9), AgentUserId NVARCHAR2(200),
	CustomerId NVARCHAR2(200), DisplayName NVARCHAR2(200), ActiveTime TIMESTAMP, Email NVARCHAR2(200), IPAddress NVARCHAR2(50), Culture NVARCHAR2(50),
	Platform NVARCHAR2(200), Browser NVARCHAR2(200), AgentRating NUMBER(9), SessionData NCLOB, Url NCLOB, Referrer NCLOB);
CREATE TABLE ZalroRio_SupportFeedback (FeedbackId NUMBER(9) NOT NULL PRIMARY KEY, FbTime TIMESTAMP, CustomerId NVARCHAR2(200), Name NVARCHAR2(200),
	DisplayName NVARCHAR2(200), Email NVARCHAR2(200), Title NCLOB, Content NCLOB, f_Comment NCLOB, CommentBy NVARCHAR2(200));
CREATE TABLE ZalroRio_SupportMessage (MessageId NUMBER(9) NOT NULL PRIMARY KEY, MsgTime TIMESTAMP, SessionId NUMBER(9), MsgType NVARCHAR2(50),
	Sender NVARCHAR2(200), SenderId NVARCHAR2(200), Target NVARCHAR2(200), TargetId NVARCHAR2(200), Text NCLOB, Html NCLOB);
CREATE TABLE ZalroRio_SupportCustomer (CustomerId NVARCHAR2(200) NOT NULL PRIMARY KEY, CustomerData NCLOB);
