-- The site's database (PostgreSQL standing in for SQL Server): only the tables and columns the code uses,
-- and the rows that the pages need to start. Names are unquoted, so they match the code in any case.
SET client_min_messages = warning;

-- members
CREATE TABLE ZL_User (
  UserID serial PRIMARY KEY, UserName text NOT NULL, UserPwd text, Email text, Question text, Answer text,
  GroupID int DEFAULT 0, CheckNum text, LastLoginIP text, LastLockTime timestamp, LastLoginTimes timestamp,
  LastPwdChangeTime timestamp, LoginTimes int DEFAULT 0, RegTime timestamp DEFAULT now(), Status int DEFAULT 0,
  Purse float8 DEFAULT 0, DummyPurse float8 DEFAULT 0, UserExp int DEFAULT 0, ConsumeExp int DEFAULT 0,
  IsConfirm int DEFAULT 0, VIP int DEFAULT 0, UserPoint float8 DEFAULT 0, RegisterIP text, PageId int DEFAULT 0,
  RebatesBalance float8 DEFAULT 0, SiteRebateBalance float8 DEFAULT 0, Remark text);
CREATE TABLE ZL_UserBase (
  UserId int PRIMARY KEY, Address text, BirthDay text, FaceHeight int, FaceWidth int, UserFace text, Fax text,
  HomePage text, ICQ text, HomePhone text, IDCard text, Mobile text, MSN text, OfficePhone text, Privating int,
  PHS text, QQ text, Sign text, TrueName text, UC text, UserSex boolean, Yahoo text, ZipCode text,
  HoneyName text, CardType text);
CREATE TABLE ZL_Group (GroupID serial PRIMARY KEY, GroupName text, RebateRate float8 DEFAULT 0, IsDefault int DEFAULT 0);
INSERT INTO ZL_Group (GroupName, RebateRate, IsDefault) VALUES ('注册会员', 0.5, 1), ('商家会员', 0.6, 0);
CREATE TABLE ZL_UserRegisterIP (IsLimit int, LimitTime float8, IsIPpart int, BeginIP text, EndIP text);
INSERT INTO ZL_UserRegisterIP VALUES (1, 24, 0, NULL, NULL);
CREATE TABLE ZL_UserBaseField (FieldName text, FieldType text, FieldAlias text, Content text, OrderID int DEFAULT 0);
CREATE TABLE ZL_Sensitivity (keyname text);
CREATE TABLE ZL_InviteRecord (id serial PRIMARY KEY, userid int, RecommUserId int, RegData timestamp, isReset int, isValid int);
CREATE TABLE ZL_UserFriendGroup (ID serial PRIMARY KEY, UserID int, GroupName text, BlackGroup int, OrderID int);
CREATE TABLE ZL_UserFriend (ID serial PRIMARY KEY, UserID int, FriendID int, GroupID int);
CREATE TABLE ZL_BBS_Users (
  UserID serial PRIMARY KEY, UserName text, UserMoney float8, UserEmail text, UserPassword text, UserRoleID int,
  UserRegisterTime timestamp, UserPostTime timestamp, UserActivityTime timestamp, Birthday timestamp, BankDate timestamp);
-- the forum's member table
CREATE TABLE DZ_Members (uid serial PRIMARY KEY, username text, password text, email text, gender int, regdate timestamp, credits int DEFAULT 0);

-- nodes, models, content and member pages
CREATE TABLE ZL_Node (NodeID serial PRIMARY KEY, NodeName text, ParentID int DEFAULT 0, OrderID int DEFAULT 0);
CREATE TABLE ZL_Model (ModelID serial PRIMARY KEY, ModelName text, TableName text, ModelType int DEFAULT 1, ContentTemplate text);
INSERT INTO ZL_Model (ModelName, TableName, ModelType, ContentTemplate) VALUES ('黄页', 'ZL_P_Page', 3, '/Page/Content.html');
CREATE TABLE ZL_ModelField (FieldID serial PRIMARY KEY, ModelID int, FieldName text, FieldAlias text, FieldType text, Content text, OrderID int DEFAULT 0);
CREATE TABLE ZL_P_Page (ID serial PRIMARY KEY, UserID int, UserName text, Styleid int);
CREATE TABLE ZL_PageStyle (PageNodeid serial PRIMARY KEY, StyleName text, IsDefault int DEFAULT 0);
INSERT INTO ZL_PageStyle (StyleName, IsDefault) VALUES ('默认风格', 1);
CREATE TABLE ZL_CommonModel (
  GeneralID serial PRIMARY KEY, NodeID int, ModelID int, ItemID int, TableName text, Title text, Inputer text,
  EliteLevel int, TagKey text, Status int, Template text, InfoID text, SpecialID text, PdfLink text, Titlecolor text);
CREATE TABLE ZL_Page (
  ID serial PRIMARY KEY, UserID int, UserName text, ParentUserID int DEFAULT 0, ParentPageID int DEFAULT 0, Best int,
  BottonWords text, CommonModelID int, CreateTime timestamp, Description text, Domain text, HeadColor text,
  HeadHeight int, Hits int, InfoID int, KeyWords text, LOGO text, PageInfo text, PageTitle text, Status int,
  Style int, NodeStyle int, TableName text, TopWords text);
CREATE TABLE ZL_URLRewriter (ID serial PRIMARY KEY, UserID int, UserName text, LookFor text, SendTo text);

-- shop
CREATE TABLE ZL_Commodities (
  ID serial PRIMARY KEY, AllClickNum int DEFAULT 0, Allowed int DEFAULT 0, BarCode text, Brand text, Categoryid int DEFAULT 0,
  Clearimg text, ComModelID int DEFAULT 0, Dengji int DEFAULT 0, DownQuota int DEFAULT 0, Integral int DEFAULT 0,
  IntegralNum int DEFAULT 0, isbest int DEFAULT 0, ishot int DEFAULT 0, isnew int DEFAULT 0, ItemID int DEFAULT 0,
  JisuanFs int DEFAULT 0, Kayword text, LinPrice float8 DEFAULT 0, Nodeid int DEFAULT 0, ProClass int DEFAULT 0,
  ProCode text, Procontent text, Producer text, Proinfo text, Proname text, ProSeller text, ProUnit text,
  Quota int DEFAULT 0, ShiPrice float8 DEFAULT 0, Stock int DEFAULT 0, Thumbnails text, UpdateTime timestamp DEFAULT now(),
  Weight int DEFAULT 0);
CREATE TABLE ZL_DPanoramic (ID serial PRIMARY KEY, PanoramicViewList text);
CREATE TABLE PicCateg (ID serial PRIMARY KEY, UserID int, CategName text);
CREATE TABLE PicTure (ID serial PRIMARY KEY, PicCategID int, PicName text, PicUrl text, PicUpTime timestamp, PicSize int);

-- affiliate rebates
CREATE TABLE ZL_Shopsite (id serial PRIMARY KEY, ShopName text, RebateRate float8 DEFAULT 0, PageRebateRate float8 DEFAULT 0, PrantPageRebate float8 DEFAULT 0);
CREATE TABLE ZL_RebateOrder (
  Id serial PRIMARY KEY, UnionId text, OrderNo text, OrderData timestamp, WebsiteId text, Commision float8,
  Shopsite text, UserId text, ProfileMoney float8, ParentRebate float8, ParentPRebate float8, ParentUser text,
  ParentPUser text, OrderFbackData timestamp, OrderState int, OrderMoney float8, MerNum int, MerPrice float8, MerSumPrice float8);

-- game recharge
CREATE TABLE ZL_MobilePay (ID serial PRIMARY KEY, LinkUrl text);
CREATE TABLE ZL_Game (ID serial PRIMARY KEY, GameName text, Doff int DEFAULT 0);
CREATE TABLE ZL_Game_Area (
  ID serial PRIMARY KEY, gID int, GMID int DEFAULT 0, AreaName text, ServerIP text, CommPort text, ExchangeScale int DEFAULT 1,
  PointMax int DEFAULT 0, Condition int DEFAULT 0, Sqlstr text, Rules text DEFAULT '');
CREATE TABLE ZL_GM_Pay (
  ID serial PRIMARY KEY, AreaID int, GMID int DEFAULT 0, CardNum text, GameID int, GameIP text, GamePort int, GameUser text,
  IsChange int, IsHidden int, IsSend int, Money float8, paymentNum text, payPlatID int, PayTime timestamp, Points int,
  Status int, Ismobile int, Mobile text, Post_x text);
CREATE TABLE ZL_Payment (
  PaymentID serial PRIMARY KEY, UserID int, PaymentNum text, PayPlatID int, MoneyPay numeric, MoneyTrue numeric,
  PayTime timestamp, SuccessTime timestamp, Status int, Remark text, PlatformInfo text);
CREATE TABLE ZL_GmSql (ID serial PRIMARY KEY, ExecuteGid int, ExecuteSql text, IsExecute int);

-- site-group sync
CREATE TABLE ZL_SitePas (S_ID serial PRIMARY KEY, SiteAccount text, SitePas text, PasType text, Pas text, SiteIP text, endTime timestamp, states int);
CREATE TABLE ZL_SiteInfoXMl (X_ID serial PRIMARY KEY, GID int, Xtype int, FID int, Xcontent text, XISGO int, Xaddtime timestamp, Xendtime timestamp, orderid int, SID int);
CREATE TABLE ZL_UnionInfo (U_ID serial PRIMARY KEY, GFID int, FType int, ISTYPE int, addtime timestamp, SID int);
CREATE TABLE ZL_SendList (
  L_ID serial PRIMARY KEY, Lcontent text, Ltype int, Lstate int, SID text, FID int, orderid int, Lclass int,
  Lresult text, MainDone int DEFAULT 0, ChildDone int DEFAULT 0, addtime timestamp);
CREATE TABLE ZL_Program (F_ID serial PRIMARY KEY, SID int, Type int, ArticleS text, orderid int);
