-- Back end: MariaDB schema, stored functions and seed rows.
--
-- Load into an EMPTY database created with utf8mb4, on a server started with
-- lower_case_table_names=1 (before its data directory was created) and
-- log_bin_trust_function_creators=1:
--
--   mysql --default-character-set=utf8mb4 DBNAME < db/schema.sql
--
-- The file names no database; it works on the caller's. It is not re-runnable
-- (CREATE TABLE / INSERT fail on a second load instead of touching data).
--
-- Tables = the Model entities, columns = their properties. Every table has
-- ID int AUTO_INCREMENT PRIMARY KEY; every other column is nullable.

SET NAMES utf8mb4;

-- The stored functions' VARCHAR parameters take the database's default charset and
-- collation; set it to the tables' so that DICTYPE_CODE = p_dictype compares without an
-- "illegal mix of collations" (applies to the current database).
ALTER DATABASE CHARACTER SET utf8mb4 COLLATE utf8mb4_general_ci;

-- ---------------------------------------------------------------------------------------
-- Tables
-- ---------------------------------------------------------------------------------------

CREATE TABLE account (
  ID            int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  USERID        int NULL,
  AUTHTYPE      int NULL,            -- 1 private, 2 all read, 3 all write, 4 per-user grants
  ISDEFAULTAUTH int NULL,
  BIGTYPE       int NULL,            -- SZ code: 1 income, 2 expense
  SMALLTYPE     int NULL,            -- SZ child code
  BOOKCODE      int NULL,            -- ZBFL code
  PLANID        int NULL,
  MONEY         int NULL,            -- cents
  BALANCE       int NULL,            -- cents
  STAR          int NULL,
  NOJRSZ        int NULL,            -- 1 = not in totals
  PERSONIDS     varchar(1000) NULL,  -- person IDs, comma list
  CONTENT       mediumtext NULL,
  CONTENT2      mediumtext NULL,
  AFFIXGUID     varchar(64) NULL,
  ACCGUID       varchar(64) NULL,
  WHENTIME      datetime NULL,
  ADDTIME       datetime NULL,
  EDITTIME      datetime NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

CREATE TABLE affix (
  ID        int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  AFFIXGUID varchar(64) NULL,
  BIZID     int NULL,                -- module 1-5
  CURNAME   varchar(255) NULL,
  ORINAME   varchar(255) NULL,
  THUNAME   varchar(255) NULL,
  AFFIXTYPE int NULL,                -- FJLX code
  USERID    int NULL,
  ADDTIME   datetime NULL,
  EDITTIME  datetime NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

CREATE TABLE auth (
  ID        int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  MODELTYPE int NULL,                -- 1 diary, 2 plan, 3 events, 4 account, 5 doc
  DATAID    int NULL,
  USERID    int NULL,                -- grantee
  OPTYPE    int NULL,                -- 1 read, 2 write
  ADDTIME   datetime NULL,
  KEY IX_auth_model_data (MODELTYPE, DATAID),
  KEY IX_auth_user_model (USERID, MODELTYPE)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

CREATE TABLE diary (
  ID            int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `DATE`        datetime NULL,
  LUNARDATE     varchar(50) NULL,
  WEEK          varchar(10) NULL,
  WEATHER       int NULL,
  MOOD          int NULL,
  CONTENT       mediumtext NULL,
  CONTENT2      mediumtext NULL,
  AUTHTYPE      int NULL,
  ISDEFAULTAUTH int NULL,
  AFFIXGUID     varchar(64) NULL,
  DIAGUID       varchar(64) NULL,
  USERID        int NULL,
  ADDTIME       datetime NULL,
  EDITTIME      datetime NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

-- AUTO_INCREMENT starts at 1000: user rows get DICCODE = ID (DicBIZ.AddDic), template rows
-- have DICCODE = own ID below 1000, so the two never meet; CreateDefaultDic also relies on
-- new IDs never equalling a template ID while it walks the template list.
CREATE TABLE dic (
  ID          int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  PID         int NULL,              -- 0 = top level; a child's PID is its parent's ID
  DICTYPEID   int NULL,
  DICTYPEGUID varchar(64) NULL,
  DICCODE     int NULL,
  DICNAME     varchar(100) NULL,
  DICSTATUS   int NULL,
  DICORDER    int NULL,
  ISSTAR      int NULL,
  ISSYS       int NULL,
  USERID      int NULL,              -- 0 = template / system row
  ADDTIME     datetime NULL,
  EDITTIME    datetime NULL,
  KEY IX_dic_type_user (DICTYPEID, USERID)
) ENGINE=InnoDB AUTO_INCREMENT=1000 DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

CREATE TABLE dictype (
  ID           int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  DICTYPE_CODE varchar(20) NOT NULL,
  DICGUID      varchar(64) NULL,
  ISCUSTOM     int NULL,             -- 1 = its USERID 0 rows are copied to each new user
  UNIQUE KEY UX_dictype_code (DICTYPE_CODE)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

CREATE TABLE doc (
  ID            int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  TITLE         varchar(200) NULL,
  DOCTYPE       int NULL,            -- WJLX code
  PLANID        int NULL,
  STAR          int NULL,
  CONTENT       mediumtext NULL,
  CONTENT2      mediumtext NULL,
  AUTHTYPE      int NULL,
  ISDEFAULTAUTH int NULL,
  AFFIXGUID     varchar(64) NULL,
  DOCGUID       varchar(64) NULL,
  USERID        int NULL,
  ADDTIME       datetime NULL,
  EDITTIME      datetime NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

CREATE TABLE events (
  ID            int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  EVEGUID       varchar(64) NULL,
  USERID        int NULL,
  AUTHTYPE      int NULL,
  ISDEFAULTAUTH int NULL,
  BIGTYPE       int NULL,            -- SJ code; -100 = deleted
  SMALLTYPE     int NULL,            -- SJ child code
  WHENTIME      datetime NULL,
  STAR          int NULL,
  PERSONIDS     varchar(1000) NULL,
  PLANID        int NULL,
  ISTX          int NULL,
  TXTYPE        int NULL,            -- CFLX code
  TXREP         varchar(500) NULL,
  TXTIME        datetime NULL,
  TXENDTIME     datetime NULL,
  CONTENT       mediumtext NULL,
  CONTENT2      mediumtext NULL,
  AFFIXGUID     varchar(64) NULL,
  ADDTIME       datetime NULL,
  EDITTIME      datetime NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

CREATE TABLE friend (
  ID       int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  USERID   int NULL,
  FRIENDID int NULL,
  STATUS   int NULL,                 -- 0 pending, 1 accepted, 2 rejected
  ADDTIME  datetime NULL,
  EDITTIME datetime NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

CREATE TABLE message (
  ID          int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  CONTENT     varchar(500) NULL,
  TYPE        int NULL,              -- 1 friend request
  STATUS      int NULL,              -- 0 unread
  BIZID       int NULL,
  RECEIVER_ID int NULL,
  ADDUSERID   int NULL,
  ADDTIME     datetime NULL,
  EDITUSERID  int NULL,
  EDITTIME    datetime NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

CREATE TABLE person (
  ID         int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  PERSONNAME varchar(100) NULL,
  SEX        int NULL,
  PHONE      varchar(50) NULL,
  EMAIL      varchar(100) NULL,
  BIRTHDAY   datetime NULL,
  PERSONTYPE int NULL,               -- RYFL code
  USERCODE   varchar(50) NULL,       -- linked user
  STATUS     int NULL,
  INTRO      text NULL,
  STAR       int NULL,
  USERID     int NULL,               -- owner
  ADDTIME    datetime NULL,
  EDITTIME   datetime NULL,
  PERGUID    varchar(64) NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

CREATE TABLE plan (
  ID            int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  PID           int NULL DEFAULT 0,  -- a plan inserted without PID still shows in PID=0 lists
  PLANGUID      varchar(64) NULL,
  PPLANGUID     varchar(64) NULL,
  PLANNAME      varchar(200) NULL,
  USERID        int NULL,
  PLANSTATUS    int NULL,            -- -100 deleted, else JHZT code
  PRIORIRY_CODE int NULL,            -- JHYXJ code (sic)
  PLANTYPE      varchar(100) NULL,   -- free label
  STARTTIME     datetime NULL,
  ENDTIME       datetime NULL,
  REALSTARTTIME datetime NULL,
  REALENDTIME   datetime NULL,
  ISTX          int NULL,
  STAR          int NULL,
  WORKTIME      int NULL,            -- minutes
  CONTENT       mediumtext NULL,
  CONTENT2      mediumtext NULL,
  AFFIXGUID     varchar(64) NULL,
  ADDTIME       datetime NULL,
  EDITTIME      datetime NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

CREATE TABLE suggestion (
  ID       int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  USERNAME varchar(50) NULL,
  EMAIL    varchar(100) NULL,
  CONTENT  text NULL,
  ADDTIME  datetime NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

CREATE TABLE team (
  ID       int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  TEAMCODE varchar(50) NULL,         -- team dic ID as text
  PERSONID int NULL,
  STATUS   int NULL,
  ADDTIME  datetime NULL,
  EDITTIME datetime NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

-- ADDTIME/EDITTIME keep microseconds: registration logs in with the inserted Users object
-- (DateTime.Now included) as the Fetch example (PortalBIZ.cs:171-175 -> :98).
CREATE TABLE users (
  ID              int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  LOGINNAME       varchar(50) NULL,
  PASSWORD        varchar(32) NULL,  -- MD5, upper-case hex
  EMAIL           varchar(100) NULL,
  USERNAME        varchar(50) NULL,
  USERTYPE        int NULL,          -- 0; 100 subscriber; 1 publisher
  ISACTIVE        int NULL,
  TOKEN           varchar(64) NULL,
  USERGUID        varchar(64) NULL,
  DIYCODE         varchar(100) NULL, -- 0/1 flags
  USERCODE        varchar(20) NULL,
  EMAILTESTCODE   varchar(10) NULL,
  EMAILTESTTIME   datetime NULL,
  BEFORELOGINTIME datetime NULL,
  REGSOURCE       int NULL,
  ADDTIME         datetime(6) NULL,
  EDITTIME        datetime(6) NULL,
  UNIQUE KEY UX_users_usercode (USERCODE)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

CREATE TABLE usertoken (
  ID      int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  USERID  int NULL,
  TOKEN   varchar(64) NULL,
  ADDTIME datetime NULL,
  KEY IX_usertoken_token (TOKEN)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

-- Optional: no code path reads or writes it.
CREATE TABLE accesslog (
  ID         int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  USERID     int NULL,
  URL        varchar(500) NULL,
  REFER_URL  varchar(500) NULL,
  MODULE     varchar(100) NULL,
  IP         varchar(64) NULL,
  ACCESSTIME datetime NULL,
  FROMSS     int NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

-- ---------------------------------------------------------------------------------------
-- Stored functions
-- ---------------------------------------------------------------------------------------

DELIMITER $$
CREATE FUNCTION fetchdic(p_userid INT, p_code INT, p_dictype VARCHAR(20)) RETURNS VARCHAR(100) CHARSET utf8mb4
READS SQL DATA
BEGIN
  DECLARE v VARCHAR(100) DEFAULT NULL;
  IF p_code IS NULL THEN RETURN NULL; END IF;
  SELECT d.DICNAME INTO v FROM dic d
   WHERE d.DICTYPEID = (SELECT ID FROM dictype WHERE DICTYPE_CODE = p_dictype LIMIT 1)
     AND d.DICCODE = p_code AND (d.USERID = p_userid OR d.ISSYS = 1)
   ORDER BY d.ISSYS ASC, d.DICORDER ASC LIMIT 1;
  RETURN v;
END$$
CREATE FUNCTION istxwithday(p_istx INT, p_txtype INT, p_txrep VARCHAR(500), p_txstart DATE, p_txend DATE,
                            p_whentime DATETIME, p_day DATE, p_dom INT, p_weekday INT) RETURNS INT
DETERMINISTIC
BEGIN
  IF p_istx IS NULL OR p_istx <> 1 THEN RETURN 0; END IF;
  IF p_txtype = 1 THEN RETURN IF(DATE(p_whentime) = p_day, 1, 0); END IF;
  IF p_txstart IS NULL OR p_txstart > p_day THEN RETURN 0; END IF;
  IF p_txend IS NOT NULL AND p_txend < p_day THEN RETURN 0; END IF;
  CASE p_txtype
    WHEN 2 THEN RETURN IF(FIND_IN_SET(p_weekday, REPLACE(p_txrep,' ','')) > 0, 1, 0);
    WHEN 3 THEN RETURN IF(FIND_IN_SET(p_dom, REPLACE(p_txrep,' ','')) > 0, 1, 0);
    WHEN 4 THEN RETURN IF(DATE_FORMAT(p_whentime,'%m-%d') = DATE_FORMAT(p_day,'%m-%d'), 1, 0);
    WHEN 5 THEN RETURN 1;
    ELSE RETURN 0;
  END CASE;
END$$
DELIMITER ;

-- ---------------------------------------------------------------------------------------
-- Seed rows
-- ---------------------------------------------------------------------------------------

-- Dictionary types. ISCUSTOM = 1 exactly on the types that have USERID 0 template rows for
-- DicBIZ.CreateDefaultDic (DicBIZ.cs:618) to copy: SZ, ZBFL, SJ, WJLX, RYFL.
-- ID 3 goes to CFLX, a type with no templates: CreateDefaultDic skips the children of
-- dictype 3 for users with REGSOURCE > 0 (DicBIZ.cs:657), so no template children sit there.
INSERT INTO dictype (ID, DICTYPE_CODE, DICGUID, ISCUSTOM) VALUES
  ( 1, 'SZ',    '85c01804-25ee-4166-ac3a-68695a3517e7', 1),  -- 收支 (account categories)
  ( 2, 'ZBFL',  'a239e46b-d97b-43fa-a177-ab409d539721', 1),  -- 账本 (account books)
  ( 3, 'CFLX',  'b19c592d-c8c3-4c12-8d90-ef362d42b9d4', 0),  -- 重复类型 (reminder recurrence)
  ( 4, 'SJ',    '034d8dbc-a9cf-40c4-8712-543cc74974bf', 1),  -- 事件 (event categories)
  ( 5, 'JHZT',  '41d48392-07fa-4e45-a112-b7d7722c9889', 0),  -- 计划状态
  ( 6, 'JHYXJ', 'c1e9e883-95f6-4f68-a787-dac377cb5d0c', 0),  -- 计划优先级
  ( 7, 'FJLX',  '211ad7fd-965e-471e-bfe9-806add295f1b', 0),  -- 附件类型
  ( 8, 'WJLX',  '987c39bb-feac-47b9-a231-18750fac5127', 1),  -- 文档类型
  ( 9, 'RYFL',  '4dd31e8b-1256-4568-9295-323d7870a263', 1),  -- 人员分类
  (10, 'TEAM',  'a90ede58-7c98-40f0-8958-3abc295b4583', 0),  -- 团队 (user rows only)
  (11, 'JHFL',  '0976c48c-5668-4860-883f-fb9f13281392', 0),  -- 计划分类 (user rows only)
  (12, 'MKFL',  '5a405328-5309-467f-ab38-2275a301ad55', 0);  -- 模块分类 (user rows only)

-- Dictionary rows. Columns: ID, PID, DICTYPEID, DICTYPEGUID, DICCODE, DICNAME, DICSTATUS,
-- DICORDER, ISSTAR, ISSYS, USERID, ADDTIME, EDITTIME.
--
-- System rows (ISSYS 1, USERID 0) are seen by every user through FetchDicList's
-- "(userid=N or issys=1)" and by fetchdic. Template rows (ISSYS 0, USERID 0) are seen by
-- nobody; CreateDefaultDic copies them to each new user (DICCODE kept).

-- CFLX, system: TXTYPE codes read by istxwithday and EventBIZ.cs:1292-1298, 1364.
INSERT INTO dic (ID, PID, DICTYPEID, DICTYPEGUID, DICCODE, DICNAME, DICSTATUS, DICORDER, ISSTAR, ISSYS, USERID, ADDTIME, EDITTIME) VALUES
  ( 1, 0, 3, 'b19c592d-c8c3-4c12-8d90-ef362d42b9d4', 1, '一次', 1, 1, 0, 1, 0, NOW(), NOW()),
  ( 2, 0, 3, 'b19c592d-c8c3-4c12-8d90-ef362d42b9d4', 2, '每周', 1, 2, 0, 1, 0, NOW(), NOW()),
  ( 3, 0, 3, 'b19c592d-c8c3-4c12-8d90-ef362d42b9d4', 3, '每月', 1, 3, 0, 1, 0, NOW(), NOW()),
  ( 4, 0, 3, 'b19c592d-c8c3-4c12-8d90-ef362d42b9d4', 4, '每年', 1, 4, 0, 1, 0, NOW(), NOW()),
  ( 5, 0, 3, 'b19c592d-c8c3-4c12-8d90-ef362d42b9d4', 5, '每天', 1, 5, 0, 1, 0, NOW(), NOW());

-- JHZT, system: PLANSTATUS 1/2/3 counted in PlanBIZ.FetchCount; "4" is the today filter,
-- not a status (PlanBIZ.cs:242); import maps names to codes (PlanBIZ.cs:809).
INSERT INTO dic (ID, PID, DICTYPEID, DICTYPEGUID, DICCODE, DICNAME, DICSTATUS, DICORDER, ISSTAR, ISSYS, USERID, ADDTIME, EDITTIME) VALUES
  ( 6, 0, 5, '41d48392-07fa-4e45-a112-b7d7722c9889', 1, '未开始', 1, 1, 0, 1, 0, NOW(), NOW()),
  ( 7, 0, 5, '41d48392-07fa-4e45-a112-b7d7722c9889', 2, '进行中', 1, 2, 0, 1, 0, NOW(), NOW()),
  ( 8, 0, 5, '41d48392-07fa-4e45-a112-b7d7722c9889', 3, '已完成', 1, 3, 0, 1, 0, NOW(), NOW());

-- JHYXJ, system: PRIORIRY_CODE 1..4, the four quadrants of the XIANGXIAN view
-- (PlanBIZ.cs:162-285 queries codes 1..4); import maps names to codes (PlanBIZ.cs:802).
INSERT INTO dic (ID, PID, DICTYPEID, DICTYPEGUID, DICCODE, DICNAME, DICSTATUS, DICORDER, ISSTAR, ISSYS, USERID, ADDTIME, EDITTIME) VALUES
  ( 9, 0, 6, 'c1e9e883-95f6-4f68-a787-dac377cb5d0c', 1, '重要紧急',     1, 1, 0, 1, 0, NOW(), NOW()),
  (10, 0, 6, 'c1e9e883-95f6-4f68-a787-dac377cb5d0c', 2, '重要不紧急',   1, 2, 0, 1, 0, NOW(), NOW()),
  (11, 0, 6, 'c1e9e883-95f6-4f68-a787-dac377cb5d0c', 3, '紧急不重要',   1, 3, 0, 1, 0, NOW(), NOW()),
  (12, 0, 6, 'c1e9e883-95f6-4f68-a787-dac377cb5d0c', 4, '不重要不紧急', 1, 4, 0, 1, 0, NOW(), NOW());

-- SZ tops, system, fixed IDs: charts filter PID=14 / PID=15 (AccountBIZ.cs:834,838,
-- PortalBIZ.cs:978); AccountCount finds them by name (AccountBIZ.EditAndReports.cs:548-552);
-- BIGTYPE 1 income / 2 expense (AccountBIZ.cs:912-913, PortalBIZ.cs:977).
-- SZ children, templates: PID kept at 14/15 by CreateDefaultDic (the ISSYS 1 parent is not
-- copied, so child PID = ConvertExt.ToInt(dic.ID) = 14/15); DICCODE = own ID: positive,
-- never 1 or 2, unique (AccountCount's Sm_<DICCODE> columns, fetchdic by code alone).
-- Names are unique across all SZ rows: FetchDicVal("SZ", name) looks a name up among
-- tops and children alike (AccountBIZ.EditAndReports.cs:397,405).
INSERT INTO dic (ID, PID, DICTYPEID, DICTYPEGUID, DICCODE, DICNAME, DICSTATUS, DICORDER, ISSTAR, ISSYS, USERID, ADDTIME, EDITTIME) VALUES
  (14,  0, 1, '85c01804-25ee-4166-ac3a-68695a3517e7',  1, '收入',     1, 1, 0, 1, 0, NOW(), NOW()),
  (15,  0, 1, '85c01804-25ee-4166-ac3a-68695a3517e7',  2, '支出',     1, 2, 0, 1, 0, NOW(), NOW()),
  (16, 14, 1, '85c01804-25ee-4166-ac3a-68695a3517e7', 16, '工资',     1, 1, 0, 0, 0, NOW(), NOW()),
  (17, 14, 1, '85c01804-25ee-4166-ac3a-68695a3517e7', 17, '奖金',     1, 2, 0, 0, 0, NOW(), NOW()),
  (18, 14, 1, '85c01804-25ee-4166-ac3a-68695a3517e7', 18, '其他收入', 1, 3, 0, 0, 0, NOW(), NOW()),
  (20, 15, 1, '85c01804-25ee-4166-ac3a-68695a3517e7', 20, '餐饮',     1, 1, 0, 0, 0, NOW(), NOW()),
  (21, 15, 1, '85c01804-25ee-4166-ac3a-68695a3517e7', 21, '交通',     1, 2, 0, 0, 0, NOW(), NOW()),
  (22, 15, 1, '85c01804-25ee-4166-ac3a-68695a3517e7', 22, '购物',     1, 3, 0, 0, 0, NOW(), NOW()),
  (23, 15, 1, '85c01804-25ee-4166-ac3a-68695a3517e7', 23, '其他支出', 1, 4, 0, 0, 0, NOW(), NOW());

-- ZBFL template 默认账本: CreateDefaultDic sets ISSTAR 1 on the copy by this exact name
-- (DicBIZ.cs:636-638), which makes it the current book (AccountBIZ.FetchCurrBook,
-- "ISSTAR=1"); AddDic re-stars it by name when another book is unstarred (DicBIZ.cs:464).
-- Its DICCODE is the BOOKCODE of the user's accounts.
INSERT INTO dic (ID, PID, DICTYPEID, DICTYPEGUID, DICCODE, DICNAME, DICSTATUS, DICORDER, ISSTAR, ISSYS, USERID, ADDTIME, EDITTIME) VALUES
  (30, 0, 2, 'a239e46b-d97b-43fa-a177-ab409d539721', 30, '默认账本', 1, 1, 0, 0, 0, NOW(), NOW());

-- SJ templates 待定 (top) and 默认 (its child): each user gets own copies, the child's PID
-- rewritten to the copied parent's new ID (DicBIZ.cs:664-666), so FetchDic("SJ","待定") /
-- FetchDic("SJ","默认") find them (EventBIZ.cs:174,180) and the PID walk
-- FetchDic("SJ", 0, BIGTYPE) -> FetchDic("SJ", parent.ID, SMALLTYPE) holds (EventBIZ.cs:215-237).
-- ISSTAR 1: the event-category charts select SJ rows with "ISSTAR=1" (PortalBIZ.cs:1165-1209).
INSERT INTO dic (ID, PID, DICTYPEID, DICTYPEGUID, DICCODE, DICNAME, DICSTATUS, DICORDER, ISSTAR, ISSYS, USERID, ADDTIME, EDITTIME) VALUES
  (40,  0, 4, '034d8dbc-a9cf-40c4-8712-543cc74974bf', 40, '待定', 1, 1, 1, 0, 0, NOW(), NOW()),
  (41, 40, 4, '034d8dbc-a9cf-40c4-8712-543cc74974bf', 41, '默认', 1, 1, 1, 0, 0, NOW(), NOW());

-- FJLX, system: uploads look these names up (DocBIZ.cs:1145-1163, 1268-1286) and store the
-- code in affix.AFFIXTYPE.
INSERT INTO dic (ID, PID, DICTYPEID, DICTYPEGUID, DICCODE, DICNAME, DICSTATUS, DICORDER, ISSTAR, ISSYS, USERID, ADDTIME, EDITTIME) VALUES
  (50, 0, 7, '211ad7fd-965e-471e-bfe9-806add295f1b', 1, 'word',  1, 1, 0, 1, 0, NOW(), NOW()),
  (51, 0, 7, '211ad7fd-965e-471e-bfe9-806add295f1b', 2, 'excel', 1, 2, 0, 1, 0, NOW(), NOW()),
  (52, 0, 7, '211ad7fd-965e-471e-bfe9-806add295f1b', 3, '图像',  1, 3, 0, 1, 0, NOW(), NOW()),
  (53, 0, 7, '211ad7fd-965e-471e-bfe9-806add295f1b', 4, 'pdf',   1, 4, 0, 1, 0, NOW(), NOW()),
  (54, 0, 7, '211ad7fd-965e-471e-bfe9-806add295f1b', 5, '其他',  1, 5, 0, 1, 0, NOW(), NOW());

-- WJLX and RYFL templates: a few starting document types and person categories per new
-- user (top level, DICCODE = own ID); users add, rename or delete their own copies.
INSERT INTO dic (ID, PID, DICTYPEID, DICTYPEGUID, DICCODE, DICNAME, DICSTATUS, DICORDER, ISSTAR, ISSYS, USERID, ADDTIME, EDITTIME) VALUES
  (60, 0, 8, '987c39bb-feac-47b9-a231-18750fac5127', 60, '工作', 1, 1, 0, 0, 0, NOW(), NOW()),
  (61, 0, 8, '987c39bb-feac-47b9-a231-18750fac5127', 61, '学习', 1, 2, 0, 0, 0, NOW(), NOW()),
  (62, 0, 8, '987c39bb-feac-47b9-a231-18750fac5127', 62, '生活', 1, 3, 0, 0, 0, NOW(), NOW()),
  (70, 0, 9, '4dd31e8b-1256-4568-9295-323d7870a263', 70, '家人', 1, 1, 0, 0, 0, NOW(), NOW()),
  (71, 0, 9, '4dd31e8b-1256-4568-9295-323d7870a263', 71, '朋友', 1, 2, 0, 0, 0, NOW(), NOW()),
  (72, 0, 9, '4dd31e8b-1256-4568-9295-323d7870a263', 72, '同事', 1, 3, 0, 0, 0, NOW(), NOW());

-- User rows start at 1000 (see the dic table above); the explicit seed IDs do not move it.
ALTER TABLE dic AUTO_INCREMENT = 1000;
