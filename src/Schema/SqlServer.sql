-- Tables of SqlServerDataProvider, with the table prefix "ZalroRio_" of the default configuration
-- (each name is the configured prefix + the suffix the provider appends).
CREATE TABLE ZalroRio_Settings (SettingName NVARCHAR(200) NOT NULL PRIMARY KEY, SettingData NVARCHAR(MAX));
CREATE TABLE ZalroRio_User (UserId NVARCHAR(200) NOT NULL PRIMARY KEY, DisplayName NVARCHAR(200), Description NVARCHAR(MAX),
	ServerProperties NVARCHAR(MAX), PublicProperties NVARCHAR(MAX), PrivateProperties NVARCHAR(MAX), BuildinContacts NVARCHAR(MAX), BuildinIgnores NVARCHAR(MAX));
CREATE TABLE ZalroRio_Portal (PortalName NVARCHAR(200) NOT NULL PRIMARY KEY, Properties NVARCHAR(MAX));
CREATE TABLE ZalroRio_Lobby (LobbyId INT IDENTITY(1,1) NOT NULL PRIMARY KEY, Title NVARCHAR(MAX), Topic NVARCHAR(MAX), Announcement NVARCHAR(MAX),
	MaxOnlineCount INT, Locked BIT, AllowAnonymous BIT, [Password] NVARCHAR(200), Description NVARCHAR(MAX), Integration NVARCHAR(MAX), ManagerList NVARCHAR(MAX),
	MaxIdleMinute INT, AutoAwayMinute INT, HistoryCount INT, HistoryDay INT, SortIndex INT);
CREATE TABLE ZalroRio_Rule (RuleId INT IDENTITY(1,1) NOT NULL PRIMARY KEY, Disabled BIT, RuleMode NVARCHAR(50), Expression NVARCHAR(MAX), Category NVARCHAR(50), SortIndex INT);
CREATE TABLE ZalroRio_LogEvent (EvtTime DATETIME, Category NVARCHAR(100), Portal NVARCHAR(200), Place NVARCHAR(200), UserName NVARCHAR(200), UserId NVARCHAR(200), Message NVARCHAR(3000));
CREATE TABLE ZalroRio_LogMessage (MessageId INT IDENTITY(1,1) NOT NULL PRIMARY KEY, MsgTime DATETIME, Location NVARCHAR(50), Place NVARCHAR(200),
	Sender NVARCHAR(200), SenderId NVARCHAR(200), Target NVARCHAR(200), TargetId NVARCHAR(200), Whisper INT, IPAddress NVARCHAR(50), Text NVARCHAR(MAX), Html NVARCHAR(MAX));
CREATE TABLE ZalroRio_InstantMessage (MessageId INT IDENTITY(1,1) NOT NULL PRIMARY KEY, MsgTime DATETIME, Sender NVARCHAR(200), SenderId NVARCHAR(200),
	Target NVARCHAR(200), TargetId NVARCHAR(200), Offline INT, IPAddress NVARCHAR(50), Text NVARCHAR(MAX), Html NVARCHAR(MAX), DeletedBySender BIT, DeletedByTarget BIT);
CREATE TABLE ZalroRio_SupportDepartment (DepartmentId INT IDENTITY(1,1) NOT NULL PRIMARY KEY, DepartmentName NVARCHAR(200));
CREATE TABLE ZalroRio_SupportAgent (DepartmentId INT, AgentUserId NVARCHAR(200));
CREATE TABLE ZalroRio_SupportSession (SessionId INT IDENTITY(1,1) NOT NULL PRIMARY KEY, BeginTime DATETIME, DepartmentId INT, AgentUserId NVARCHAR(200),
	CustomerId NVARCHAR(200), DisplayName NVARCHAR(200), ActiveTime DATETIME, Email NVARCHAR(200), IPAddress NVARCHAR(50), Culture NVARCHAR(50),
	Platform NVARCHAR(200), Browser NVARCHAR(200), AgentRating INT, SessionData NVARCHAR(MAX), Url NVARCHAR(MAX), Referrer NVARCHAR(MAX));
CREATE TABLE ZalroRio_SupportFeedback (FeedbackId INT IDENTITY(1,1) NOT NULL PRIMARY KEY, FbTime DATETIME, CustomerId NVARCHAR(200), Name NVARCHAR(200),
	DisplayName NVARCHAR(200), Email NVARCHAR(200), Title NVARCHAR(MAX), Content NVARCHAR(MAX), Comment NVARCHAR(MAX), CommentBy NVARCHAR(200));
CREATE TABLE ZalroRio_SupportMessage (MessageId INT IDENTITY(1,1) NOT NULL PRIMARY KEY, MsgTime DATETIME, SessionId INT, MsgType NVARCHAR(50),
	Sender NVARCHAR(200), SenderId NVARCHAR(200), Target NVARCHAR(200), TargetId NVARCHAR(200), Text NVARCHAR(MAX), Html NVARCHAR(MAX));
CREATE TABLE ZalroRio_SupportCustomer (CustomerId NVARCHAR(200) NOT NULL PRIMARY KEY, CustomerData NVARCHAR(MAX));
