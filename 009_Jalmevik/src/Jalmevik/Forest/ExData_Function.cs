/*
 * Maps a table or view name to the MySQL script that builds it. TBCreateSQL lowercases the name,
 * takes the single matching case of one switch and returns that case's fixed text. If no case
 * matches, it returns an empty string. Each script is one CREATE TABLE or CREATE VIEW, and most
 * are followed by CREATE INDEX statements, all in one string separated by semicolons. The class
 * keeps no state, so calls do not affect each other. The DEPART, SHOP and SHOP_DEPART views select
 * from SYS_DEPART or SYS_ORGAN, so those tables must be created before the views.
 */
using System;
using System.Linq;

namespace Jalmevik.Forest
{
    /// <summary>
    /// Declares no fields or constructor logic. Any instance returns the same text for the same
    /// name, so callers can create one wherever they need it.
    /// </summary>
    public class ExData_Function
    {
        /// <summary>
        /// Returns the creation script for ls_tbname, matched without regard to case. The text
        /// carries no schema prefix, IF NOT EXISTS guard or preceding DROP, so running it against a
        /// database that already holds the table, view or one of its indexes stops with an error at
        /// that CREATE. Index names such as CORPID, CODE and MODITIME repeat across many tables,
        /// which MySQL accepts because index names are scoped to their own table.
        /// </summary>
        public string TBCreateSQL(string ls_tbname)
        {
            // Starts as string.Empty because the switch has no default branch. A name with no
            // matching case leaves this value untouched, so the caller receives "" rather than
            // null and can test for an empty result to detect an unsupported name.
            string ls_sql = string.Empty;
            // Lowercasing means "VIP_CARDS", "Vip_Cards" and "vip_cards" all reach the vip_cards
            // case, which is why every label below is lowercase. ToLower applies the current
            // culture's casing rules. A null ls_tbname throws a NullReferenceException here,
            // before any case is tried.
            switch (ls_tbname.ToLower())
            {
                // Builds a view named sysobjects that lists the current database's tables, views
                // and routines as one row set. Each row carries a one-letter type code, so code
                // can query this single view rather than the separate information_schema tables.
                case "sysobjects":
                    // The three SELECTs are joined with UNION ALL, which keeps every row from
                    // every branch without removing duplicates. Base tables map to 'U' and views
                    // to 'V'. A routine of type procedure becomes 'P', a function becomes 'F', and
                    // any other routine type passes through unchanged. Columns that exist only for
                    // tables are filled with '' in the routine and view branches, so all branches
                    // have the same column count. Each WHERE clause compares the schema with LIKE
                    // against database(): when connected to schema shopdb, only shopdb rows
                    // appear; when connected to information_schema, the pattern becomes '%' and
                    // every schema is listed.
                    ls_sql = @"create view sysobjects
as
select 
	table_schema as dbname,
	table_name as name,
	(case when table_type = 'BASE TABLE' then 'U' when table_type='VIEW' then 'V' else '' end) as type,
	table_type,
	engine,
	version,
	table_collation
 from information_schema.TABLES sysobjects 
	where table_schema like (case when database() = 'information_schema' then '%' else database() end)
union all
select 
	routine_schema as dbname,
	routine_name as name,
	(case when routine_type ='procedure' then 'P'
		  when routine_type = 'function' then 'F'
		  else routine_type end) as type,
	'' as table_type,
	'' as engine,
	'' as version,
	'' as table_collation
 from information_schema.ROUTINES sysobjects 
 	where routine_schema like (case when database() = 'information_schema' then '%' else database() end)
 union all
 select 
	table_schema as dbname,
	table_name as name,
	'V' as type,
	'' as table_type,
	'' as engine,
	'' as version,
	'' as table_collation
 from information_schema.views sysobjects 
 where table_schema like (case when database() = 'information_schema' then '%' else database() end)";
                    break;
                // Department master table. CODE alone is the primary key, so a department code can
                // be used only once across all CORPID and ORGAN values, not once per company.
                case "sys_depart":
                    // An insert that supplies only CORPID, ORGAN, CODE and GRADE gets NATURE 'M1',
                    // ACREAGE 1, SELLERS 1, PERIOD 30, IFPROCESS 0, BRANCH_ID '' and the default
                    // STATE text. MODITIME is set to the current time on insert and again on every
                    // update that changes the row, which keeps the indexed MODITIME usable for
                    // picking up recent changes.
                    ls_sql = @"create table SYS_DEPART 
(
	CORPID VARCHAR(30) NOT NULL,
	ORGAN VARCHAR(16) NOT NULL,
	CODE    varchar(10) not null primary key,
	NAME    varchar(20) null,
	GRADE   varchar(2)  not null,
	NATURE  varchar(6)  DEFAULT  'M1'   not null,
	ACREAGE numeric(7, 2)   DEFAULT  1  null,
	SELLERS int DEFAULT  1  null,
	STATE   varchar(4)  DEFAULT  '正常'     not null,
	BRANCH_ID   varchar(10) DEFAULT  ''     null,
	PERIOD  int DEFAULT  30     null,
	IFPROCESS   smallint    DEFAULT  0  null,
	ORGAN_CODE VARCHAR(16) NULL,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX SYS_DEPART_CORPID ON SYS_DEPART(CORPID);
CREATE INDEX SYS_DEPART_ORGAN ON SYS_DEPART(ORGAN);
CREATE INDEX SYS_DEPART_CODE ON SYS_DEPART(CODE);
CREATE INDEX SYS_DEPART_BRANCH_ID ON SYS_DEPART(BRANCH_ID);
CREATE INDEX SYS_DEPART_MODITIME ON SYS_DEPART(MODITIME);";
                    break;
                // Organisation or store master table. ND is an auto-incremented surrogate key, and
                // the unique index on (CORPID, CODE) is the real identity: the same four-character
                // CODE may exist under different CORPIDs but only once within one.
                case "sys_organ":
                    // NAME and NATURE are NOT NULL with no default, so every insert must supply
                    // both or MySQL rejects the row. CODE is VARCHAR(4), so a code such as "0012"
                    // fits but "00123" does not. MAIN_STORE, PROCE_PLACE and SEND_MODE default to
                    // 0 and SELLERS to 1.
                    ls_sql = @"CREATE TABLE SYS_ORGAN 
(
	ND INT AUTO_INCREMENT PRIMARY KEY,
	CORPID VARCHAR(16) NOT NULL,
	BRANCH_ID VARCHAR(20) NOT NULL DEFAULT '',
	CODE    VARCHAR(4)  NOT NULL,
	NAME    VARCHAR(40) NOT NULL,
	CENTERID    VARCHAR(4)  DEFAULT ''        NOT NULL,
	DEPART_PRICE    VARCHAR(4)  NULL,
	DEPART_AREA VARCHAR(4)  NULL,
	NATURE  INT NOT NULL,
	STATE   VARCHAR(4)  DEFAULT '正常'        NOT NULL,
	ACREAGE NUMERIC(7, 2)   NULL,
	SELLERS INT DEFAULT 1     NULL,
	ADDRESS VARCHAR(60) NULL,
	DISTANCE    INT NULL,
	STYLE   VARCHAR(60) NULL,
	TEL VARCHAR(20) NULL,
	SHOPKEEPER  VARCHAR(10) NULL,
	TEL1    VARCHAR(20) NULL,
	SERVER  VARCHAR(20) NULL,
	SERVERIP    VARCHAR(30) NULL,
	MANAGER VARCHAR(10) NULL,
	TEL2    VARCHAR(20) NULL,
	FAX VARCHAR(20) NULL,
	SETUPTIME   DATETIME NULL,
	RUNTIME DATETIME NULL,
	OPENTIME    DATETIME NULL,
	PC_AMOU INT NULL,
	POS_AMOU    INT NULL,
	FTPPATH VARCHAR(40) NULL,
	BANK    VARCHAR(60) NULL,
	ACCOUNT VARCHAR(30) NULL,
	TAXNUM  VARCHAR(30) NULL,
	MAIN_STORE  SMALLINT    DEFAULT 0     NULL,
	PROCE_PLACE SMALLINT    DEFAULT 0     NULL,
	SEND_MODE   SMALLINT    DEFAULT 0     NULL,
	FINANCE VARCHAR(4)  DEFAULT '统一'        NULL,
	CLIENT  VARCHAR(10) NULL,
	PROVIDER    VARCHAR(10) NULL,
	STORE_ORGAN VARCHAR(16) NULL,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX PK_SYS_ORGAN ON SYS_ORGAN(CORPID,CODE);
CREATE INDEX CORPID ON SYS_ORGAN(CORPID);
CREATE INDEX CODE ON SYS_ORGAN(CODE);";
                    break;
                // View DEPART returns SYS_DEPART unchanged and exists only after SYS_DEPART has
                // been created.
                case "depart":
                    // MySQL expands the * into SYS_DEPART's column list when the view is created.
                    // A column added to SYS_DEPART later does not show up in DEPART until the view
                    // is dropped and recreated.
                    ls_sql = @"create view DEPART
as 
select * from sys_depart;";
                    break;
                // View SHOP exposes SYS_ORGAN under the column names used for stores. The column
                // list is explicit, so it needs SYS_ORGAN to exist with every column it names.
                case "shop":
                    // CODE is selected twice, once renamed to organ and once as Code, so both
                    // names carry the same value. ND, CORPID and BRANCH_ID are left out. Without
                    // CORPID, two companies that both use store code "01" produce two SHOP rows
                    // that cannot be told apart by company.
                    ls_sql = @"create view SHOP
as
select code as organ,Code,Name,Centerid,Depart_price,Depart_area,Nature,State,Acreage,Sellers,Address,Distance,Style,Tel,Shopkeeper,Tel1,Server,Serverip,Manager,Tel2,fax,setuptime,runtime,opentime,pc_amou,pos_amou,ftppath,bank,account,taxnum,Main_Store,Proce_Place,Send_Mode,Finance,Client,Provider,STORE_ORGAN,moditime from sys_organ;";
                    break;
                // View shop_depart is a second full copy of SYS_DEPART, alongside DEPART. Like
                // DEPART, its column list is fixed when the view is created.
                case "shop_depart":
                    ls_sql = @"create view shop_depart
as
SELECT * FROM SYS_DEPART";
                    break;
                // General code lookup table. Codes are grouped by a two-character CLASS.
                case "code_list":
                    // The unique index on (CORPID, CLASS, CODE) lets the same four-character CODE
                    // appear once under each CLASS: code "01" can exist in class "A1" and in class
                    // "B2" for the same company, but not twice in "A1". OPTION1 and OPTION2 are
                    // NUMERIC(10,2), so they hold at most 99,999,999.99.
                    ls_sql = @"CREATE TABLE CODE_LIST 
(
	ND INT AUTO_INCREMENT PRIMARY KEY,
	CORPID VARCHAR(16) NOT NULL	,					
	CLASS   VARCHAR(2)  NOT NULL,	
	CODE    VARCHAR(4)  NOT NULL,	
	NAME    VARCHAR(16) NULL,	
	UNIT VARCHAR(10) NULL,
	OPTION1 NUMERIC(10, 2)  NULL,
	OPTION2 NUMERIC(10, 2)  NULL,	
	OPTION1_C   varchar(80) null,
	OPTION2_C   varchar(20) null,
	OPTION3_C   varchar(20) null,
	OPTION4_C   varchar(20) null,
	OPTION5_C   varchar(20) null,
	STATE VARCHAR(20) DEFAULT '正常' NULL,
	NOTES   VARCHAR(40) NULL,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX PK_CODE_LIST ON CODE_LIST(CORPID,CLASS,CODE);
CREATE INDEX CORPID ON CODE_LIST(CORPID);
CREATE INDEX CLASS ON CODE_LIST(CLASS);
CREATE INDEX CODE ON CODE_LIST(CODE);";
                    break;
                // Commodity category table, unique on (CORPID, CODE).
                case "comm_sort":
                    // SALE_TAX defaults to 16 and the JDL and JKV columns default to 0, so a
                    // category inserted with only CORPID and CODE still has numeric values in
                    // those columns. Unlike most tables here, MODITIME is nullable, though it
                    // still receives the current time on insert and on change.
                    ls_sql = @"CREATE TABLE COMM_SORT 
(
	ND INT AUTO_INCREMENT PRIMARY KEY,
	CORPID VARCHAR(16) NOT NULL,						/*公司*/
	CODE    VARCHAR(16) NOT NULL,							/*类别编号*/
	NAME    NVARCHAR(30)    NULL,							/*类别名称*/
	SALE_TAX    INT DEFAULT  16     NULL,
	REMARK  NVARCHAR(30)    NULL,							/*备注*/
	JDL_DK  NUMERIC(8, 4)   DEFAULT  0  NULL,
	JDL_SJ  NUMERIC(8, 4)   DEFAULT  0  NULL,
	JKV_HYJ NUMERIC(8, 4)   DEFAULT  0  NULL,
	DISCOUNT    NUMERIC(10, 2)  NULL,
	PIVOTS   INT NULL,
	DAYOUT  NUMERIC(12, 4)  NULL,
	MODITIME TIMESTAMP NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX PK_COMM_SORT ON COMM_SORT(CORPID,CODE);
CREATE INDEX CORPID ON COMM_SORT(CORPID);
CREATE INDEX CODE ON COMM_SORT(CODE);";
                    break;
                // Commodity master table. CODE CHAR(16) is the sole primary key, so each commodity
                // code exists once across all companies.
                case "commodity":
                    // DEPART, NAME and SORT are NOT NULL with no default, so inserts must name
                    // them. SPELL defaults to '' and is indexed, alongside NAME, SORT and MARK, to
                    // support lookups by those columns. Price columns default to 0 except
                    // TRADEPRICE, which stays NULL when omitted. INCOMETAX is DECIMAL(8,6), so it
                    // holds at most 99.999999.
                    ls_sql = @"CREATE TABLE COMMODITY 
(
	CORPID VARCHAR(30) NOT NULL,
	CODE char(16) NOT NULL PRIMARY KEY,
	DEPART char(10) NOT NULL,
	NAME varchar(60) NOT NULL,
	SPEC varchar(30) NULL,
	SORT char(20) NOT NULL,
	UNIT varchar(10) NULL,
	COSTPRICE decimal(12,2) NULL DEFAULT 0,
	PRICE decimal(12,2) NULL DEFAULT 0,
	MEMPRICE decimal(12,2) NULL DEFAULT 0,
	BATCHPRICE decimal(12,2) null default 0,
	TRADEPRICE decimal(12,2) NULL,
	INCOMETAX DECIMAL(8, 6) DEFAULT 0 NULL,
	PROVIDER char(10) NULL,
	SPELL VARCHAR(50) NOT NULL DEFAULT '',
	STYLE   INT NOT NULL DEFAULT 0,
	NATURE char(10) NULL,
	STATE char(4) NOT NULL DEFAULT '正常',
	IFSALE int NULL DEFAULT 1,
	JJFS INT NULL DEFAULT 1,
	SALEADD numeric(5,2) NULL DEFAULT 0 ,
	MARK  VARCHAR(30) default '' not NULL,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX COMMODITY_CORPID ON COMMODITY(CORPID);
CREATE INDEX COMMODITY_CODE ON COMMODITY(CODE);
CREATE INDEX COMMODITY_MODITIME ON COMMODITY(MODITIME);
CREATE INDEX COMMODITY_SPELL ON COMMODITY(SPELL);
CREATE INDEX COMMODITY_NAME ON COMMODITY(NAME);
CREATE INDEX COMMODITY_SORT ON COMMODITY(SORT);
CREATE INDEX COMMODITY_MARK ON COMMODITY(MARK);
";
                    break;
                // Child rows linking an ID to a commodity CODE with amounts. The composite key
                // (CORPID, ID, CODE) allows one row per code under each ID.
                case "commodity_chi":
                    // PRESENT_AMOU is NOT NULL with default 0, while AMOUNT may be NULL. Both are
                    // NUMERIC(12,4), which allows up to 99,999,999.9999.
                    ls_sql = @"CREATE TABLE COMMODITY_CHI 
(
	CORPID VARCHAR(30) NOT NULL,
	ID  VARCHAR(16) NOT NULL,
	CODE    VARCHAR(16) NOT NULL,
	AMOUNT  NUMERIC(12, 4)  NULL,
	PRESENT_AMOU    NUMERIC(12, 4)  DEFAULT  0  NOT NULL,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
	CONSTRAINT PK_COMMODITY_CHI PRIMARY KEY  CLUSTERED ( CORPID,ID,CODE )
);
CREATE INDEX CORPID ON COMMODITY_CHI(CORPID);
CREATE INDEX ID ON COMMODITY_CHI(ID);
CREATE INDEX CODE ON COMMODITY_CHI(CODE);
CREATE INDEX MODITIME ON COMMODITY_CHI(MODITIME);";
                    break;
                // Size and colour variants of a commodity, one row per (CORPID, CODE, SIZE, COLOR)
                // through the unique index PK_COMMODITY_SIZE.
                case "commodity_size":
                    // SIZE and COLOR are NOT NULL with default '', so a commodity with no size or
                    // colour still takes exactly one variant row keyed by two empty strings. A
                    // second such row for the same CORPID and CODE violates the unique index. CODE
                    // itself may be NULL, and MySQL lets several NULL keys coexist in a unique
                    // index.
                    ls_sql = @"CREATE TABLE COMMODITY_SIZE
(
	ND INT AUTO_INCREMENT PRIMARY KEY,
	CORPID VARCHAR(16) NOT NULL,						/*公司信息*/
	CODE    VARCHAR(20) NULL,								/*商品编号*/
	BAR_NO VARCHAR(20) NULL,								/*货号*/
	BAR_SPEC    VARCHAR(20) NULL,							/*规格*/
	SIZE    VARCHAR(20) NOT NULL DEFAULT '',								/*尺码*/
	COLOR   VARCHAR(30) NOT NULL DEFAULT '',								/*颜色*/
	COSTPRICE NUMERIC(12,2) DEFAULT 0 NULL,				/**/
	PRICE NUMERIC(12,2) DEFAULT 0 NULL,					/*允许不同型号不同定价*/
	MEMPRICE NUMERIC(12,2) DEFAULT 0 NULL,				/*允许不同型号,不同定价*/
	BATCH_PRICE NUMERIC(12,2) DEFAULT 0 NULL,				/*允许不同型号不同定价*/
	REMARK  VARCHAR(30) NULL,							/*备注*/
	STATE VARCHAR(20) DEFAULT '正常' NULL,					/*状态(已发生帐务规格码,不允许删除)*/
	MODITIME TIMESTAMP NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP	/*修改日期*/
);
CREATE UNIQUE INDEX PK_COMMODITY_SIZE ON COMMODITY_SIZE(CORPID,CODE,SIZE,COLOR);
CREATE INDEX COMMODITY_SIZE_CORPID ON COMMODITY_SIZE(CORPID);
CREATE INDEX COMMODITY_SIZE_CODE ON COMMODITY_SIZE(CODE);
CREATE INDEX COMMODITY_SIZE_MODITIME ON COMMODITY_SIZE(MODITIME);";
                    break;
                // Pack or specification rows per commodity. The unique index on (CORPID, CODE,
                // AMOUNT) permits one row per pack amount for each code.
                case "commodity_spec":
                    // AMOUNT defaults to 0 and is part of the unique key, so only one row per code
                    // can omit it. KD is UNIQUE with default '', so likewise only one row in the
                    // whole table can be inserted without a KD; a second one collides on the empty
                    // string.
                    ls_sql = @"CREATE TABLE COMMODITY_SPEC
(
	ND INT  AUTO_INCREMENT PRIMARY KEY,
	CORPID VARCHAR(30) NOT NULL,
	CODE VARCHAR(20) NOT NULL,
	AMOUNT NUMERIC(12,4) DEFAULT 0 NOT NULL,
	PRICE NUMERIC(12,2) DEFAULT 0 NOT NULL,
	MEMPRICE NUMERIC(12,2) DEFAULT 0 NOT NULL,
	STATE VARCHAR(10) DEFAULT '正常' not null,
	REMARK VARCHAR(50) NULL,
	KD VARCHAR(40) NOT NULL DEFAULT '' UNIQUE,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX PK_COMMODITY_SPEC ON COMMODITY_SPEC(CORPID,CODE,AMOUNT);
CREATE INDEX CORPID ON COMMODITY_SPEC(CORPID);
CREATE INDEX CODE ON COMMODITY_SPEC(CODE);";
                    break;
                // Maps a commodity CODE to SPELL and NUM strings, with no CORPID column. The
                // unique index on CODE allows one row per code.
                case "commodity_spell":
                    // SPELL and NUM are NOT NULL with no default and must be supplied on insert.
                    // Both are indexed separately, so a lookup can start from either one.
                    ls_sql = @"CREATE TABLE COMMODITY_SPELL
(
	ND INT  AUTO_INCREMENT PRIMARY KEY,
	CODE VARCHAR(30) NOT NULL,
	SPELL VARCHAR(30) NOT NULL,
	NUM VARCHAR(30) NOT NULL,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX CODE ON COMMODITY_SPELL(CODE);
CREATE INDEX SPELL ON COMMODITY_SPELL(SPELL);
CREATE INDEX NUM ON COMMODITY_SPELL(NUM);
";
                    break;
                // Barcode table in which BARCODE is the primary key, so one barcode resolves to at
                // most one commodity CODE, size and colour across all companies.
                case "comm_barcode":
                    // CODE, SIZE and COLOR are nullable, so a barcode row can exist before it is
                    // tied to a commodity. MODITIME is indexed to support selecting barcodes
                    // changed after a given time.
                    ls_sql = @"create table COMM_BARCODE
(
	CORPID VARCHAR(16) NOT NULL,						
	BARCODE varchar(20) not null PRIMARY KEY,						
	CODE    varchar(16) null,			
	BAR_SPEC    varchar(20) null,	
	SIZE    varchar(20) null,	
	COLOR   varchar(30) null,	
	REMARK  varchar(30) null,	
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX COMM_BARCODE_CORPID ON COMM_BARCODE(CORPID);
CREATE INDEX COMM_BARCODE_BARCODE ON COMM_BARCODE(BARCODE);
CREATE INDEX COMM_BARCODE_CODE ON COMM_BARCODE(CODE);
CREATE INDEX COMM_BARCODE_MODITIME ON COMM_BARCODE(MODITIME);
";
                    break;
                // Same shape as COMM_BARCODE but keyed by UNCODE VARCHAR(30). Each UNCODE maps to
                // at most one CODE.
                case "comm_uncode":
                    // MODITIME sits in the middle of the column list here rather than at the end.
                    // Code that inserts without naming columns must follow this order: CORPID,
                    // UNCODE, CODE, REMARK, MODITIME, BAR_SPEC, SIZE, COLOR.
                    ls_sql = @"create table COMM_UNCODE
(
	CORPID VARCHAR(30) NOT NULL,
	UNCODE varchar(30) not null PRIMARY KEY,
	CODE    varchar(16) null,
	REMARK  varchar(30) null,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
	BAR_SPEC    varchar(20) null,
	SIZE    varchar(20) null,
	COLOR   varchar(30) null
);
CREATE INDEX COMM_UNCODE_CORPID ON COMM_UNCODE(CORPID);
CREATE INDEX COMM_UNCODE_UNCODE ON COMM_UNCODE(UNCODE);
CREATE INDEX COMM_UNCODE_CODE ON COMM_UNCODE(UNCODE);
CREATE INDEX COMM_UNCODE_MODITIME ON COMM_UNCODE(MODITIME);
";
                    break;
                // Stock balance rows per company, organ, department and commodity. The only key is
                // KD, so uniqueness of a stock row depends entirely on how KD values are built.
                case "shop_stock":
                    // AMOUNT, SUM_COST, SUM_PRICE and NUMS are NOT NULL and default to 0, so a new
                    // row starts empty rather than NULL. The MIN and MAX date pairs sit beside
                    // ACCDATE and VALIDATE as separate nullable columns. PROVIDER and JYFS default
                    // to ''.
                    ls_sql = @"CREATE TABLE SHOP_STOCK
(
	CORPID VARCHAR(20) NOT NULL,
	ORGAN VARCHAR(20) NOT NULL,
	DEPART VARCHAR(20) NOT NULL,
	CODE VARCHAR(20) NOT NULL,
	ACCDATE DATETIME NULL,
	AMOUNT NUMERIC(12,4) NOT NULL DEFAULT 0,
	SUM_COST NUMERIC(12,2) NOT NULL DEFAULT 0,
	SUM_PRICE NUMERIC(12,2) NOT NULL DEFAULT 0,
	NUMS INT NOT NULL DEFAULT 0,
	VALIDATE DATETIME NULL,
	MIN_ACCDATE DATETIME NULL,
	MAX_ACCDATE DATETIME NULL,
	MIN_VALIDATE DATETIME NULL,
	MAX_VALIDATE DATETIME NULL,
	PROVIDER VARCHAR(20) NOT NULL DEFAULT '',
	JYFS VARCHAR(20) NOT NULL DEFAULT '',
	STATE VARCHAR(20) NULL,
	MODITIME TIMESTAMP NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
	KD VARCHAR(40) NOT NULL PRIMARY KEY
);
CREATE INDEX CORPID ON SHOP_STOCK(CORPID);
CREATE INDEX ORGAN ON SHOP_STOCK(ORGAN);
CREATE INDEX DEPART  ON SHOP_STOCK(DEPART);
CREATE INDEX CODE ON SHOP_STOCK(CODE);
CREATE INDEX MODITIME ON SHOP_STOCK(MODITIME);
";
                    break;
                // Promotion rows, one per bill, organ, department, commodity and VIP type,
                // identified by the unique KD.
                case "pop_info":
                    // AGIO is an INT defaulting to 0 here, whereas INTEGRAL_INFO defaults it to
                    // 100. STARTTIME and ENDTIME are VARCHAR(5), enough for a value like "08:30"
                    // but not "08:30:00". LOW_AGIO NUMERIC(5,2) caps at 999.99. KD is UNIQUE with
                    // default '', so only one row can omit it.
                    ls_sql = @"CREATE TABLE POP_INFO
(
	ND  INT AUTO_INCREMENT  PRIMARY KEY,
	CORPID VARCHAR(30) NOT NULL,
	BILLID  VARCHAR(20) NOT NULL,
	VIP_TYPE    VARCHAR(30)  DEFAULT  '' NOT NULL,
	ORGAN VARCHAR(10) DEFAULT '' NOT NULL,
	DEPART  VARCHAR(10) DEFAULT  ''  NOT NULL,
	CODE    VARCHAR(16) NOT NULL,
	COSTPRICE NUMERIC(12,4) DEFAULT 0 NULL,
	PRICE NUMERIC(12,2) DEFAULT 0 NULL,
	MEMPRICE NUMERIC(12,2) DEFAULT 0 NULL,
	SPEC_PRICE  NUMERIC(12, 2)  DEFAULT  0  NULL,
	AGIO    INT DEFAULT  0  NULL,
	STARTDATE   DATETIME    NULL,
	STARTTIME   VARCHAR(5)  NULL,
	ENDDATE DATETIME    NULL,
	ENDTIME VARCHAR(5)  NULL,
	MINAMOU_BUY NUMERIC(12, 4)  DEFAULT  0  NULL,
	MAXAMOU_BUY NUMERIC(12, 4)  DEFAULT  0  NULL,
	AMOUNT  NUMERIC(12, 4)  DEFAULT  0  NULL,
	LOW_AGIO    NUMERIC(5, 2)   DEFAULT  0  NULL,
	SUM_SELL    NUMERIC(12, 2)  DEFAULT  0      NULL,
	SPFW VARCHAR(20) DEFAULT '' NOT NULL,
	TYPE VARCHAR(20) DEFAULT '' NOT NULL,
	STATE VARCHAR(20) NOT NULL DEFAULT '正常',
	BILL_TYPE VARCHAR(20) DEFAULT '' NOT NULL,
	KD VARCHAR(50) NOT NULL DEFAULT '' UNIQUE,
	ID VARCHAR(50) NULL,
	REMARK VARCHAR(100) NULL,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX POP_INFO_CORPID ON POP_INFO(CORPID);
CREATE INDEX POP_INFO_BILLID ON POP_INFO(BILLID);
CREATE INDEX POP_INFO_VIP_TYPE ON POP_INFO(VIP_TYPE);
CREATE INDEX POP_INFO_ORGAN ON POP_INFO(ORGAN);
CREATE INDEX POP_INFO_DEPART ON POP_INFO(DEPART);
CREATE INDEX POP_INFO_CODE ON POP_INFO(CODE);
CREATE INDEX POP_INFO_STARTDATE ON POP_INFO(STARTDATE);
CREATE INDEX POP_INFO_ENDDATE ON POP_INFO(ENDDATE);
CREATE INDEX POP_INFO_TYPE ON POP_INFO(TYPE);
CREATE INDEX POP_INFO_BILL_TYPE ON POP_INFO(BILL_TYPE);
CREATE INDEX POP_INFO_MODITIME ON POP_INFO(MODITIME);";
                    break;
                // Points-rule rows with nearly the same layout as POP_INFO, minus the price, SPFW
                // and STATE columns, plus MOREITEM.
                case "integral_info":
                    // AGIO defaults to 100, so a row inserted without it carries 100 where a
                    // POP_INFO row would carry 0. MOREITEM and REMARK are NOT NULL with default
                    // ''. ORGAN has no index here, although POP_INFO indexes it.
                    ls_sql = @"CREATE TABLE INTEGRAL_INFO
(
	ND  INT AUTO_INCREMENT  PRIMARY KEY,
	CORPID VARCHAR(30) NOT NULL,
	BILLID  VARCHAR(20) NOT NULL,
	VIP_TYPE    VARCHAR(30)  DEFAULT  '' NOT NULL,
	ORGAN VARCHAR(30) DEFAULT '' NOT NULL,
	DEPART  VARCHAR(10) DEFAULT  ''  NOT NULL,
	CODE    VARCHAR(16) NOT NULL,
	SPEC_PRICE  NUMERIC(12, 2)  DEFAULT  0  NULL,
	AGIO    INT DEFAULT  100  NULL,
	STARTDATE   DATETIME NULL,
	STARTTIME   VARCHAR(5)  NULL,
	ENDDATE DATETIME NULL,
	ENDTIME VARCHAR(5)  NULL,
	MINAMOU_BUY NUMERIC(12, 4)  DEFAULT  0  NULL,
	MAXAMOU_BUY NUMERIC(12, 4)  DEFAULT  0  NULL,
	AMOUNT  NUMERIC(12, 4)  DEFAULT  0  NULL,
	LOW_AGIO    NUMERIC(5, 2)   DEFAULT  0  NULL,
	SUM_SELL    NUMERIC(12, 2)  DEFAULT  0      NULL,
	TYPE VARCHAR(20) DEFAULT '' NOT NULL,
	BILL_TYPE VARCHAR(20) DEFAULT '' NOT NULL,
	MOREITEM VARCHAR(200) DEFAULT '' NOT NULL,
	REMARK VARCHAR(50) DEFAULT '' NOT NULL,
	KD VARCHAR(50) DEFAULT '' NOT NULL UNIQUE,
	MODITIME TIMESTAMP NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX CORPID ON INTEGRAL_INFO(CORPID);
CREATE INDEX BILLID ON INTEGRAL_INFO(BILLID);
CREATE INDEX VIP_TYPE ON INTEGRAL_INFO(VIP_TYPE);
CREATE INDEX DEPART ON INTEGRAL_INFO(DEPART);
CREATE INDEX CODE ON INTEGRAL_INFO(CODE);
CREATE INDEX STARTDATE ON INTEGRAL_INFO(STARTDATE);
CREATE INDEX ENDDATE ON INTEGRAL_INFO(ENDDATE);
CREATE INDEX TYPE ON INTEGRAL_INFO(TYPE);
CREATE INDEX BILL_TYPE ON INTEGRAL_INFO(BILL_TYPE);
CREATE INDEX MODITIME ON INTEGRAL_INFO(MODITIME);";
                    break;
                // Gift rules that pair a bought CODE with a SEND_CODE. The unique index on
                // (CORPID, BILLID, DEPART, CODE) allows one rule per commodity per department
                // within a bill, and KD is unique as well.
                case "getfree_info":
                    // STARTDATE, ENDDATE, SEND_CODE and BILL_TYPE are NOT NULL with no default, so
                    // inserts must provide them. PARM can hold up to 3000 characters. TICK
                    // defaults to 0. KD is UNIQUE with default '', so a second row without KD
                    // fails.
                    ls_sql = @"CREATE TABLE GETFREE_INFO 
(
	ND INT  AUTO_INCREMENT PRIMARY KEY,
	CORPID VARCHAR(30) NOT NULL,
	BILLID  VARCHAR(16) NOT NULL,
	ORGAN VARCHAR(20) NOT NULL,
	DEPART  VARCHAR(16) NOT NULL,
	CODE    VARCHAR(16) NOT NULL,
	VIP_TYPE VARCHAR(30) NOT NULL DEFAULT '',
	UNIT VARCHAR(20) NOT NULL DEFAULT '',
	TYPE   INT DEFAULT		0	NOT NULL,
	STARTDATE   DATETIME    NOT NULL,
	ENDDATE DATETIME    NOT NULL,
	AMOUNT  NUMERIC(12, 4)  DEFAULT 0 NOT NULL,
	SUM_SELL    NUMERIC(12, 4)  DEFAULT 0 NOT NULL,
	MAX_AMOU NUMERIC(12,4) DEFAULT 0 NOT NULL,
	SEND_CODE   VARCHAR(16) NOT NULL,
	SEND_AMOU   NUMERIC(12, 4)  DEFAULT     0           NULL,
	SEND_PRICE  NUMERIC(12, 4)  DEFAULT     0           NULL,
	PARM VARCHAR(3000) NULL,
	REMARK  VARCHAR(100)    NULL,
	BILL_TYPE VARCHAR(20) NOT NULL,
	KD VARCHAR(100) NOT NULL DEFAULT '' UNIQUE,
	TICK INT NOT NULL DEFAULT 0,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX PK_GETFREE_INFO ON GETFREE_INFO(CORPID,BILLID,DEPART,CODE);
CREATE INDEX BILLID ON GETFREE_INFO(BILLID);
CREATE INDEX ORGAN ON GETFREE_INFO(ORGAN);
CREATE INDEX DEPART ON GETFREE_INFO(DEPART);
CREATE INDEX CODE ON GETFREE_INFO(CODE);
CREATE INDEX VIP_TYPE ON GETFREE_INFO(VIP_TYPE);
CREATE INDEX BILL_TYPE ON GETFREE_INFO(BILL_TYPE);
CREATE INDEX SEND_CODE ON GETFREE_INFO(SEND_CODE);";
                    break;
                // Full-reduction or staged promotion rows carrying STYPE and TTYPE classifiers,
                // with KD as the unique row identifier.
                case "salefq_info":
                    // STARTTIME and ENDTIME are VARCHAR(8) with defaults '00:00:00' and
                    // '23:59:59'. A rule inserted with dates but no times therefore spans whole
                    // days, while POP_INFO's five-character time columns cannot hold seconds.
                    // MONEY_PRE and SUM_SELL default to 0 and are NOT NULL.
                    ls_sql = @"create table SALEFQ_INFO 
(
	ND  INT AUTO_INCREMENT  PRIMARY KEY,
	CORPID VARCHAR(20) NOT NULL,
	ID  VARCHAR(20) NOT NULL,
	BILLID VARCHAR(20) DEFAULT '' NOT NULL, 
	ORGAN VARCHAR(30) DEFAULT '' NOT NULL,
	DEPART VARCHAR(20) DEFAULT '' NOT NULL,
	CODE    VARCHAR(16) NOT NULL,
	VIP_TYPE    VARCHAR(30) DEFAULT '' NULL,
	STYPE VARCHAR(20) DEFAULT '' NOT NULL,
	TTYPE VARCHAR(20) DEFAULT '' NOT NULL,
	UNIT VARCHAR(10) DEFAULT '' NOT NULL,
	SUM_SELL NUMERIC(12,2) NOT NULL DEFAULT 0,
	MONEY_PRE NUMERIC(12,2) NOT NULL DEFAULT 0,
	MAX_AMOU NUMERIC(12,2) NULL,
	STARTDATE   DATETIME    NULL,
	STARTTIME   VARCHAR(8)  DEFAULT '00:00:00'         NULL,
	ENDDATE DATETIME    NULL,
	ENDTIME VARCHAR(8)  DEFAULT   '23:59:59'         NULL,
	PARM VARCHAR(500) NULL,
	STATE VARCHAR(30) DEFAULT '正常' NOT NULL,
	TYPE VARCHAR(20) DEFAULT '' NOT NULL,
	SPFW VARCHAR(20) DEFAULT '正常' not null,   /*或禁用*/
	BILL_TYPE VARCHAR(20) DEFAULT '' NOT NULL,
	KD VARCHAR(50) DEFAULT '' NOT NULL UNIQUE,
	REMARK VARCHAR(30) NULL,
	MODITIME TIMESTAMP NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX CORPID ON SALEFQ_INFO(CORPID);
CREATE INDEX ID ON SALEFQ_INFO(ID);
CREATE INDEX BILLID ON SALEFQ_INFO(BILLID);
CREATE INDEX CODE ON SALEFQ_INFO(CODE);
CREATE INDEX VIP_TYPE ON SALEFQ_INFO(VIP_TYPE);
CREATE INDEX TTYPE ON SALEFQ_INFO(TTYPE);
CREATE INDEX STARTDATE ON SALEFQ_INFO(STARTDATE);
CREATE INDEX ENDDATE ON SALEFQ_INFO(ENDDATE);
CREATE INDEX STATE ON SALEFQ_INFO(STATE);
CREATE INDEX TYPE ON SALEFQ_INFO(TYPE);
CREATE INDEX BILL_TYPE ON SALEFQ_INFO(BILL_TYPE);
CREATE INDEX MODITIME ON SALEFQ_INFO(MODITIME);";
                    break;
                // Scale label table. Unique indexes on CODE and on PLU make the pairing
                // one-to-one: a commodity has at most one PLU number, and a PLU number names at
                // most one commodity.
                case "sh_tld":
                    // JJFS, GJBZ and DZBZ are NOT NULL with default 0, while the other INT
                    // settings may be NULL with default 0. GDZL is NUMERIC(12,4).
                    ls_sql = @"CREATE TABLE SH_TLD 
(
	CORPID VARCHAR(30) NOT NULL,
	PLU INT NOT NULL,
	CODE    VARCHAR(16) NOT NULL,
	ZH  INT DEFAULT  0  NULL,
	PZ  INT DEFAULT  0  NULL,
	CFWB    INT DEFAULT  0  NULL,
	TAXNO   INT DEFAULT  0  NULL,
	BZQ INT DEFAULT  0  NULL,
	TJQ INT DEFAULT  0  NULL,
	GDZL    NUMERIC(12, 4)  DEFAULT  0  NULL,
	JJFS    int DEFAULT  0  NOT NULL,
	GJBZ    int DEFAULT  0  NOT NULL,
	DZBZ    int DEFAULT  0  NOT NULL,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX SH_TLD_PK_SH_TLD_KEY ON SH_TLD(CODE);
CREATE UNIQUE INDEX SH_TLD_PK_SH_TLD_PLU ON SH_TLD(PLU);
CREATE INDEX SH_TLD_CORPID ON SH_TLD(CORPID);
CREATE INDEX SH_TLD_CODE ON SH_TLD(CODE);
CREATE INDEX SH_TLD_MODITIME ON SH_TLD(MODITIME);";
                    break;
                // Scale device list, unique on (CORPID, CODE), where CODE is an INT.
                case "sh_scale":
                    ls_sql = @"CREATE TABLE SH_SCALE 
(
	CORPID VARCHAR(20) NOT NULL,
	CODE    INT NOT NULL,
	NAME    VARCHAR(30) NULL,
	IPADDRESS   VARCHAR(15) NOT NULL,
	TYPE    VARCHAR(10) NOT NULL,
	LASTDATE    DATETIME    NULL,
	SORT    INT NULL,
	STATE   VARCHAR(4)  DEFAULT  '正常'     NOT NULL,
	SERVERID    VARCHAR(10) NULL
);
CREATE UNIQUE INDEX SH_SCALE_KEY ON SH_SCALE(CORPID,CODE);
CREATE INDEX SH_SCALE_CORPID ON SH_SCALE(CORPID);
CREATE INDEX SH_SCALE_SERVERID ON SH_SCALE(SERVERID);";
                    break;
                // Per-department sales and reorder parameters for a commodity. ID is the primary
                // key, and the unique index on (CORPID, DEPART, CODE) limits each commodity to one
                // row per department.
                case "sell_data":
                    // moditime_fd is a plain datetime with a NULL default and is not touched
                    // automatically, unlike MODITIME. The min_stock, max_stock and coefficient
                    // columns default to 0. Emphases is NOT NULL with default 0. Numeric money
                    // columns are (12,2), capping at 9,999,999,999.99.
                    ls_sql = @"create table SELL_DATA 
(
	ID varchar(40) not null primary key,
	CORPID VARCHAR(30) NOT NULL,
	DEPART  varchar(10) not null,
	CODE    varchar(16) not null,
	ACCDATE datetime    null,
	COSTPRICE NUMERIC(12,4) NULL,
	PRICE   decimal(12,2)   null,
	MEMPRICE    decimal(12,2)   null,
	BATCHPRICE NUMERIC(12,4) null,
	Emphases    int DEFAULT  0  not null,
	modiprice   int DEFAULT  1  null,
	ordersite   int DEFAULT  1  null,
	ordertype   int DEFAULT  1  null,
	style   int DEFAULT  1  null,
	sale_start  datetime    null,
	sale_end    datetime    null,
	Sale_amount decimal(12,2)   DEFAULT  0  null,
	Sum_price   decimal(12,2)   DEFAULT  0  null,
	ave_sale    decimal(12,2)   DEFAULT  0  null,
	safeday int null,
	period  int DEFAULT  0  null,
	leadtime    int null,
	coefficient numeric(12,2)   DEFAULT  0  null,
	min_stock   decimal(12,2)   DEFAULT  0  null,
	max_stock   decimal(12,2)   DEFAULT  0  null,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
	moditime_fd datetime    DEFAULT   null,
	Sale_profit decimal(12,2)   DEFAULT  0  null,
	EnterDate   datetime  null,
	Provider    varchar(10) null,
	STOCK_START datetime    null,
	STOCK_END   datetime    null,
	NATURE  varchar(16) null,
	MAST_STOCK  int null,
	SALEADD numeric(5, 2)   DEFAULT  0  null,
	STATE   varchar(10) DEFAULT  '正常'     null,
	OPERATOR    varchar(16) null
);
CREATE UNIQUE INDEX PK_SELL_DATA ON SELL_DATA(CORPID,DEPART,CODE);
CREATE INDEX SELL_DATA_ID ON SELL_DATA(ID);
CREATE INDEX SELL_DATA_CORPID ON SELL_DATA(CORPID);
CREATE INDEX SELL_DATA_DEPART ON SELL_DATA(DEPART);
CREATE INDEX SELL_DATA_CODE ON SELL_DATA(CODE);
CREATE INDEX SELL_DATA_MODITIME ON SELL_DATA(MODITIME);";
                    break;
                // Supplier contract header, unique on (CORPID, ID), with ND as the
                // auto-incremented key.
                case "contract":
                    // OPSTYLE, PROVIDER and KEEP_TYPE are NOT NULL with no default, so inserts
                    // must supply them. KEEP_TYPE is a BIT. SHOP, DEPART and ZGCODE default to '',
                    // COST_FS to its default text, and XPRC and IFCREDIT to 1. Several term
                    // columns are REAL, a floating-point type, while money columns are DECIMAL.
                    ls_sql = @"CREATE TABLE CONTRACT 
(
	ND INT AUTO_INCREMENT PRIMARY KEY,
	CORPID VARCHAR(16) NOT NULL,
	ID  VARCHAR(16) NOT NULL,
	OPSTYLE VARCHAR(10) NOT NULL,
	COST_FS VARCHAR(10) DEFAULT '统一调价' NOT NULL,
	PROVIDER    VARCHAR(10) NOT NULL,
	BALANCE VARCHAR(20) NULL,
	PAYTIME REAL    NULL,
	KEEP_TYPE   BIT NOT NULL,
	KEEP_MONEY  DECIMAL(12, 2)  NULL,
	RATE_LY DECIMAL(5, 2)   NULL,
	BALATIME    REAL    NULL,
	CHECKSTART  REAL    NULL,
	CHECKEND REAL    NULL,
	PAYSTART    REAL    NULL,
	PAYEND REAL    NULL,
	BUSDATE DATETIME NULL,
	STARTDATE   DATETIME NULL,
	ENDDATE DATETIME NULL,
	SHOP    VARCHAR(10) DEFAULT  ''     NOT NULL,
	DEPART  VARCHAR(10) DEFAULT  ''     NOT NULL,
	ZGCODE  VARCHAR(10) DEFAULT  ''     NOT NULL,
	MARK    VARCHAR(40) NULL,
	PZS REAL    NULL,
	BIGSORT VARCHAR(10) NULL,
	PRICETYPE   VARCHAR(20) NULL,
	POSITION    VARCHAR(20) NULL,
	AREA_USE    DECIMAL(7, 2)   NULL,
	AREA_PUB    DECIMAL(7, 2)   NULL,
	ZGZJ    DECIMAL(12, 2)  NULL,
	ACC_FIRST   DECIMAL(12, 2)  NULL,
	KEEP_SALE   DECIMAL(12, 2)  NULL,
	KEEP_ML DECIMAL(12, 2)  NULL,
	JHDD    VARCHAR(20) NULL,
	SELLER_JF   REAL    NULL,
	SELLER_YF   REAL    NULL,
	SKFS    VARCHAR(20) NULL,
	FKFS    VARCHAR(10) NULL,
	MANAGER_PROV    VARCHAR(10) NULL,
	MANAGER1    VARCHAR(10) NULL,
	MANAGER2    VARCHAR(10) NULL,
	MANAGER3    VARCHAR(10) NULL,
	MANAGER4    VARCHAR(10) NULL,
	MANAGER5    VARCHAR(10) NULL,
	OPERATOR    VARCHAR(10) NULL,
	VERIFIER    VARCHAR(10) NULL,
	RECDATE DATETIME NULL,
	REMARK  VARCHAR(60) NULL,
	STATE   VARCHAR(4)  DEFAULT '正常' NOT NULL,
	VER_DATE    DATETIME NULL,
	BALADAY REAL    NULL,
	ACCTYPE VARCHAR(1)  NULL,
	TAX DECIMAL(5, 2)   NULL,
	XPRC    int DEFAULT 1 NOT NULL,
	IFCREDIT INT DEFAULT 1 NOT NULL,
	REGION  VARCHAR(1)  NULL,
	MODITIME  TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
	BARCODE_FEE INT DEFAULT  1  NULL,
	BALANCE_FS  INT DEFAULT  0  NULL,
	IFDEDUCT_TAX    INT DEFAULT  0  NULL,
	DEDUCT_TAX  INT DEFAULT  4  NULL,
	JSDD    VARCHAR(10) NULL,
	DIV_JS  INT DEFAULT  0  NULL,
	RATE_BD NUMERIC(12, 4)  NULL,
	ACCOUNT VARCHAR(50) NULL,
	BANK    VARCHAR(50) NULL,
	BP  VARCHAR(40) NULL,
	OTHERRATE   NUMERIC(6, 2)   DEFAULT  0  NULL
);
CREATE UNIQUE INDEX PK_CONTRACT ON CONTRACT( CORPID,ID );
CREATE INDEX CONTRACT_CORPID ON CONTRACT(CORPID);
CREATE INDEX CONTRACT_ID ON CONTRACT(ID);
CREATE INDEX CONTRACT_PROVIDER ON CONTRACT(PROVIDER);";
                    break;
                // Per-organ terms for a contract. The unique index on (CORPID, ID, ORGAN) gives
                // each contract at most one row per organ.
                case "contract_organ":
                    // STYLE, ACCPRICE and XPRC default to 1 and MODIPRICE and PZS to 0, so an
                    // organ row inserted with only its key columns takes those settings.
                    ls_sql = @"CREATE TABLE CONTRACT_ORGAN 
(
	ND INT AUTO_INCREMENT PRIMARY KEY,
	CORPID VARCHAR(16) NOT NULL,
	ID  VARCHAR(16) NOT NULL,
	ORGAN   VARCHAR(10) NOT NULL,
	STARTDATE DATETIME NULL,
	ENDDATE DATETIME NULL,						/*有效期*/
	BALANCE VARCHAR(20) NULL,						/*结算方式(允许每个门店结算方式不一样)*/
	STYLE INT DEFAULT 1 NULL,						/*送货方式*/
	MODIPRICE INT DEFAULT 0 NULL,					/*是否允许自动变价*/
	ACCPRICE INT DEFAULT 1 NULL,					/*自采供应商,允许验收时验收价比合同价格高*/
	XPRC INT DEFAULT 1 NULL,						/*控制商品,不允许在不产品目录的商品验收*/
	PZS INT DEFAULT 0 NULL,
	STATE VARCHAR(10) DEFAULT '正常' NOT NULL,		/*状态*/
	REMARK  VARCHAR(100)    NULL,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX PK_CONTRACT_ORGAN ON CONTRACT_ORGAN( CORPID,ID,ORGAN );
CREATE INDEX CONTRACT_ORGAN_CORPID ON CONTRACT_ORGAN(CORPID);
CREATE INDEX CONTRACT_ORGAN_ID ON CONTRACT_ORGAN(ID);
CREATE INDEX CONTRACT_ORGAN_ORGAN ON CONTRACT_ORGAN(ORGAN);";
                    break;
                // Operator passwords and roles. The unique index on (CORPID, CODE, ORGAN, NATURE)
                // lets one operator code hold separate rows per organ and per role.
                case "operator_pass":
                    // ORGAN is CHAR(4) with default '', so rows without an organ share the empty
                    // organ value in the key. NATURE has a default text, so two inserts for the
                    // same CORPID and CODE that omit both ORGAN and NATURE collide on the unique
                    // index.
                    ls_sql = @"CREATE TABLE OPERATOR_PASS
(
	ND  INT AUTO_INCREMENT  PRIMARY KEY,
	CORPID VARCHAR(20) NOT NULL,
	CODE VARCHAR(20) DEFAULT '' NOT NULL,
	ORGAN CHAR(4) DEFAULT '' NOT NULL,
	PASSWORD VARCHAR(30) NOT NULL DEFAULT '',
	NATURE VARCHAR(30) NOT NULL DEFAULT '收银员',
	STATE VARCHAR(10) NOT NULL DEFAULT '正常',
	MODITIME TIMESTAMP NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
		
);
CREATE UNIQUE INDEX PK_OPERATOR_PASS ON OPERATOR_PASS( CORPID,CODE,ORGAN,NATURE);
CREATE INDEX CODE ON OPERATOR_PASS(CODE);";
                    break;
                // Registered POS terminals, with PosID as the primary key.
                case "poslist":
                    // MAC and GUID are NOT NULL with no default and must be supplied at
                    // registration. Type is VARCHAR(6) with default 'LINPOS', which is exactly six
                    // characters. Down defaults to 1, and ServerID to ''.
                    ls_sql = @"create table POSLIST 
(
	CORPID VARCHAR(20) NOT NULL,
	PosID   varchar(20) not null primary key,
	Ipaddress   varchar(20) null,
	MAC VARCHAR(40) NOT NULL,
	GUID VARCHAR(40) NOT NULL,
	Code    varchar(10) null,
	Area    varchar(20) null,
	RegCode varchar(18) null,
	ServerID    varchar(10) DEFAULT  ''     not null,
	Type    varchar(6)  DEFAULT  'LINPOS'   not null,
	dbname  varchar(20) null,
	LastDate    datetime    null,
	NowDate datetime   null,
	Remark  varchar(200)    null,
	Statu   varchar(4)  DEFAULT  '正常'     not null,
	Down    smallint    DEFAULT  1  null,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX POSLIST_CORPID ON POSLIST(CORPID);
CREATE INDEX POSLIST_POSID ON POSLIST(POSID);
CREATE INDEX POSLIST_MODITIME ON POSLIST(MODITIME);";
                    break;
                // Per-terminal settings stored as name/value pairs. The composite key (POSID,
                // ITEM) keeps one VALUE per setting name per terminal.
                case "posetup":
                    // ITEM and VALUE are NVARCHAR, and VALUE allows up to 250 characters. Writing
                    // a setting that already exists for a terminal needs an update, because a
                    // plain insert violates the key.
                    ls_sql = @"CREATE TABLE POSETUP 
(
	POSID   VARCHAR(20) NOT NULL,
	ITEM    NVARCHAR(30)    NOT NULL,
	VALUE   NVARCHAR(250)   NULL,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
	CONSTRAINT PK_POSETUP PRIMARY KEY  CLUSTERED ( POSID,ITEM )
);
CREATE INDEX POSID ON POSETUP(POSID);
CREATE INDEX ITEM ON POSETUP(ITEM);
CREATE INDEX MODITIME ON POSETUP(MODITIME);
";
                    break;
                // POS message or configuration entries, unique on (CORPID, ORGAN, CODE).
                case "pos_config":
                    // ORGAN defaults to '', so entries that omit it share the empty organ value
                    // and can hold only one row per CODE in that group. MESSAGE can hold up to 500
                    // characters.
                    ls_sql = @"CREATE TABLE POS_CONFIG		
(
	ND INT AUTO_INCREMENT PRIMARY KEY,
	CORPID VARCHAR(16) NOT NULL,
	ORGAN VARCHAR(20) NOT NULL DEFAULT '',
	CODE    VARCHAR(30) NOT NULL,
	TITLE VARCHAR(50) NOT NULL DEFAULT '',
	MESSAGE VARCHAR(500) NULL,
	STATE VARCHAR(20) NOT NULL DEFAULT '正常',
	MODITIME TIMESTAMP NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX PK_POS_CONFIG ON POS_CONFIG(CORPID,ORGAN,CODE);
CREATE INDEX ORGAN ON POS_CONFIG(ORGAN);
CREATE INDEX CODE ON POS_CONFIG(CODE);
";
                    break;
                // Sales staff records keyed by (CORPID, CODE).
                case "seller":
                    // ORGAN is NOT NULL but not part of the key, so a seller code is unique within
                    // a company no matter which organ it is stored under.
                    ls_sql = @"CREATE TABLE SELLER 
(
	CORPID VARCHAR(20) NOT NULL,
	ORGAN VARCHAR(20) NOT NULL,
	CODE    varchar(20) not null,
	NAME    varchar(20) null,
	ADMI_DEPART varchar(20) null,
	ZGCODE  varchar(20) null,
	MANAGER varchar(20) null,
	STATE   varchar(10) DEFAULT  '正常'     not null,
	REMARK  varchar(40) null,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
	constraint PK_SELLER PRIMARY KEY  CLUSTERED ( CORPID,CODE )
);
CREATE INDEX CORPID ON SELLER(CORPID);
CREATE INDEX CODE ON SELLER(CODE);";
                    break;
                // Cashier records. CODE is the primary key by itself, which is stricter than the
                // additional unique index on (CORPID, CODE).
                case "receiver":
                    // PUR_ORDER is VARCHAR(20) here against VARCHAR(4) in U_RECEIVER, and MOREITEM
                    // exists only in this table. Code that copies rows between the two tables has
                    // to fit both limits.
                    ls_sql = @"create table RECEIVER 
(
	CORPID VARCHAR(20) NOT NULL,
	CODE    varchar(20) not null PRIMARY KEY,
	NAME    varchar(20) null,
	PASSWORD    varchar(20) null,
	PUR_ORDER   varchar(20)  null,
	ADMI_DEPART varchar(20) null,
	MOREITEM VARCHAR(200) NULL,
	REMARK  varchar(40) null,
	STATE   varchar(4)  DEFAULT  '正常'     not null,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX PK_RECEIVER_KEY ON RECEIVER(CORPID,CODE);
CREATE INDEX RECEIVER_CORPID ON RECEIVER(CORPID);
CREATE INDEX RECEIVER_CODE ON RECEIVER(CODE);
CREATE INDEX RECEIVER_MODITIME ON RECEIVER(MODITIME);";
                    break;
                // Same layout and index names as RECEIVER, except PUR_ORDER is narrower at four
                // characters and there is no MOREITEM column.
                case "u_receiver":
                    // The index names repeat those of RECEIVER, which is allowed because MySQL
                    // scopes index names to their table.
                    ls_sql = @"create table U_RECEIVER 
(
	CORPID VARCHAR(20) NOT NULL,
	CODE    varchar(20) not null PRIMARY KEY,
	NAME    varchar(20) null,
	PASSWORD    varchar(20) null,
	PUR_ORDER   varchar(4)  null,
	ADMI_DEPART varchar(20) null,
	REMARK  varchar(40) null,
	STATE   varchar(4)  DEFAULT  '正常'     not null,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX PK_RECEIVER_KEY ON U_RECEIVER(CORPID,CODE);
CREATE INDEX RECEIVER_CORPID ON U_RECEIVER(CORPID);
CREATE INDEX RECEIVER_CODE ON U_RECEIVER(CODE);
CREATE INDEX RECEIVER_MODITIME ON U_RECEIVER(MODITIME);";
                    break;
                // Permission strings per cashier CODE, with CODE as the primary key. PUR_GRADE can
                // hold up to 500 characters.
                case "receiver_pur":
                    // There is no unique index on (CORPID, CODE). Since CODE alone is the key, one
                    // permission row exists per code across all companies.
                    ls_sql = @"create table RECEIVER_PUR 
(
	CORPID VARCHAR(20) NOT NULL,
	CODE   varchar(20)  not null PRIMARY KEY,
	PUR_GRADE   varchar(500)    null,
	REMARK  varchar(40) null,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX RECEIVER_PUR_CORPID ON RECEIVER_PUR(CORPID);
CREATE INDEX RECEIVER_PUR_CODE ON RECEIVER_PUR(CODE);
";
                    break;
                // Column-for-column copy of POSLIST, with its own index names. The same NOT NULL
                // rules apply to MAC and GUID.
                case "u_poslist":
                    // PosID is the primary key here too, so a terminal can occupy one row in this
                    // table and one in POSLIST independently.
                    ls_sql = @"create table U_POSLIST 
(
	CORPID VARCHAR(20) NOT NULL,
	PosID   varchar(20) not null primary key,
	Ipaddress   varchar(20) null,
	MAC VARCHAR(40) NOT NULL,
	GUID VARCHAR(40) NOT NULL,
	Code    varchar(10) null,
	Area    varchar(20) null,
	RegCode varchar(18) null,
	ServerID    varchar(10) DEFAULT  ''     not null,
	Type    varchar(6)  DEFAULT  'LINPOS'   not null,
	dbname  varchar(20) null,
	LastDate    datetime    null,
	NowDate datetime   null,
	Remark  varchar(200)    null,
	Statu   varchar(4)  DEFAULT  '正常'     not null,
	Down    smallint    DEFAULT  1  null,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX U_POSLIST_CORPID ON U_POSLIST(CORPID);
CREATE INDEX U_POSLIST_POSID ON U_POSLIST(POSID);
CREATE INDEX U_POSLIST_MODITIME ON U_POSLIST(MODITIME);
";
                    break;
                // Wholesale client master data, unique on (CORPID, CODE), with ND as the auto key.
                case "batch_client":
                    // KEEP_AMOU, CREDIT_AMOU and REG_MONEY are NUMERIC(12,0), so they store whole
                    // numbers only; MySQL rounds a value such as 1200.6 to 1201 on insert.
                    // IFADD_COMM defaults to 1. POSTCODE is limited to six characters.
                    ls_sql = @"CREATE TABLE BATCH_CLIENT 
(
	ND INT AUTO_INCREMENT PRIMARY KEY,
	CORPID VARCHAR(20) NOT NULL,
	CODE    VARCHAR(10) NOT NULL,
	NAME    VARCHAR(60) NULL,
	BALANCE VARCHAR(60) NULL,
	PAYTIME INT NULL,
	BALATIME    INT NULL,
	BALADAY VARCHAR(20) NULL,
	KEEP_AMOU   NUMERIC(12, 0)  NULL,
	CREDIT_AMOU NUMERIC(12, 0)  NULL,
	CREDIT  VARCHAR(10) NULL,
	ADDRESS VARCHAR(60) NULL,
	REG_MONEY   NUMERIC(12, 0)  NULL,
	LIENCE  VARCHAR(20) NULL,
	SENDTO  VARCHAR(40) NULL,
	CORPORATION VARCHAR(10) NULL,
	LINKMAN VARCHAR(10) NULL,
	POSTCODE    VARCHAR(6)  NULL,
	FAX VARCHAR(20) NULL,
	PHONE   VARCHAR(20) NULL,
	HANDSET VARCHAR(20) NULL,
	BP  VARCHAR(20) NULL,
	EMAIL   VARCHAR(30) NULL,
	BANK    VARCHAR(60) NULL,
	ACCOUNT VARCHAR(20) NULL,
	DOMAIN  VARCHAR(20) NULL,
	RATEPAYING  VARCHAR(20) NULL,
	TAXNUM  VARCHAR(20) NULL,
	MANAGER VARCHAR(10) NULL,
	ENT_TYPE    VARCHAR(10) NULL,
	ENT_NATURE  VARCHAR(10) NULL,
	NOTE    VARCHAR(60) NULL,
	SALETO  VARCHAR(60) NULL,
	MARKETS INT NULL,
	BATCHES INT NULL,
	SALES   INT NULL,
	AREA1   INT NULL,
	AREA2   INT NULL,
	TRUCKS  INT NULL,
	CANSEND VARCHAR(60) NULL,
	REQUIRER VARCHAR(60) NULL,
	REMARK  VARCHAR(60) NULL,
	OPERATOR    VARCHAR(10) NULL,
	RECDATE DATETIME NULL,
	STATE   VARCHAR(4)  DEFAULT  '正常'     NOT NULL,
	DEPART  VARCHAR(10) NULL,
	THFS    VARCHAR(20) NULL,
	KPJ VARCHAR(10) NULL,
	SEND_TAX    VARCHAR(20) NULL,
	IFADD_COMM  INT DEFAULT  1  NULL,
	SORT    VARCHAR(4)  NULL,
	GRADE VARCHAR(10) NULL,
	RATE numeric(12,2) NULL,
	PROVIDER VARCHAR(20) NULL,
	ORGAN_CODE  VARCHAR(4)  NULL,
	MODITIME  TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX PK_PF_BATCH_CLIENT ON BATCH_CLIENT(CORPID, CODE );
CREATE INDEX CORPID ON BATCH_CLIENT(CORPID);
CREATE INDEX CODE ON BATCH_CLIENT(CODE);
";
                    break;
                // Client-specific commodity prices. ORGAN defaults to 'ALL' when not supplied, and
                // KD is the unique row identifier.
                case "client_comm":
                    // PRICE and LAST_PRICE are NUMERIC(12,4) with default 0 and NOT NULL, so an
                    // omitted price reads as 0 rather than NULL. KD is UNIQUE with default '', so
                    // only one row may omit it.
                    ls_sql = @"create table CLIENT_COMM
(
	ND INT AUTO_INCREMENT PRIMARY KEY,
	CORPID VARCHAR(30) NOT NULL,
	ORGAN VARCHAR(20) DEFAULT 'ALL' NOT NULL,
	CLIENT VARCHAR(20) NOT NULL,
	CODE VARCHAR(16) NOT NULL,
	PRICE NUMERIC(12,4) DEFAULT 0 NOT NULL,
	LAST_PRICE NUMERIC(12,4) DEFAULT 0 NOT NULL,
	REMARK VARCHAR(50) DEFAULT '' NULL,
	KD VARCHAR(40) NOT NULL DEFAULT '' UNIQUE,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX CLIENT_COMM_CORPID ON CLIENT_COMM(CORPID);
CREATE INDEX CLIENT_COMM_CLIENT ON CLIENT_COMM(CLIENT);
CREATE INDEX CLIENT_COMM_CODE ON CLIENT_COMM(CODE);
CREATE INDEX CLIENT_COMM_MODITIME ON CLIENT_COMM(MODITIME);
";
                    break;
                // Shelf placement of commodities per organ and bill, with NUM_ROW, NUM_COLUMN and
                // NO giving the position.
                case "framecomm_info":
                    // STARTDATE and ENDDATE are NOT NULL with no default, so every placement must
                    // carry its date range. KD is unique with default ''.
                    ls_sql = @"CREATE TABLE FRAMECOMM_INFO
(
	ND INT AUTO_INCREMENT PRIMARY KEY,
	CORPID VARCHAR(30) NOT NULL,
	ORGAN VARCHAR(30) NOT NULL,
	BILLID VARCHAR(30) NOT NULL,
	CODE VARCHAR(20) NOT NULL,
	FRAME VARCHAR(30) NOT NULL,
	NUM_ROW INT NULL,
	NUM_COLUMN INT NULL,
	NO INT NULL,
	STARTDATE DATETIME NOT NULL,
	ENDDATE DATETIME NOT NULL,
	MANAGER VARCHAR(30) NULL,
	BILL_TYPE   VARCHAR(20) NULL,
	KD VARCHAR(40) NOT NULL DEFAULT '' UNIQUE,
	REMARK   VARCHAR(50) NULL,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX ORGAN ON FRAMECOMM_INFO(ORGAN);
CREATE INDEX BILLID ON FRAMECOMM_INFO(BILLID);
CREATE INDEX CODE ON FRAMECOMM_INFO(CODE);
CREATE INDEX STARTDATE ON FRAMECOMM_INFO(STARTDATE);
CREATE INDEX ENDDATE ON FRAMECOMM_INFO(ENDDATE);
CREATE INDEX MODITIME ON FRAMECOMM_INFO(MODITIME);
";
                    break;
                // Function key definitions, unique on (CORPID, CODE).
                case "key_function":
                    // CODE, PROGRAM, KEYTAG and TYPE are fixed-width CHAR columns. NOTES, TYPE and
                    // STATE are NOT NULL with no default. STATE is an INT here, not the text state
                    // used in most other tables.
                    ls_sql = @"CREATE TABLE KEY_FUNCTION
(
	CORPID VARCHAR(20) NOT NULL,
	CODE CHAR(10) NOT NULL,
	PROGRAM CHAR(30) DEFAULT '' NOT NULL,
	NOTES VARCHAR(40) NOT NULL,
	KEYCODE INT NULL DEFAULT 0,
	KEYTAG CHAR(10) NULL,
	TYPE CHAR(20) NOT NULL,
	STATE INT NOT NULL,
	MODITIME TIMESTAMP NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX PK_KEY_FUNCTION ON KEY_FUNCTION( CORPID,CODE );
CREATE INDEX CORPID ON KEY_FUNCTION(CORPID);
CREATE INDEX MODITIME ON KEY_FUNCTION(MODITIME);";
                    break;
                // Per-terminal key mapping with ID as the primary key. POSID ties a row to a
                // terminal, and KEYCODE is indexed to support lookup by pressed key.
                case "keymap":
                    // STATE defaults to 0 and KEYCODE to 0. PROGRAM, NOTES and TYPE are NOT NULL
                    // with no default, so inserts must supply them.
                    ls_sql = @"CREATE TABLE KEYMAP 
(
	ID VARCHAR(30) NOT NULL PRIMARY KEY,
	CORPID VARCHAR(30) NOT NULL,
	POSID VARCHAR(20) NOT NULL,
	CODE varchar(10) NOT NULL,
	PROGRAM varchar(30) NOT NULL,
	NOTES varchar(40) NOT NULL,
	KEYCODE int NULL DEFAULT 0,
	KEYTAG varchar(30) NULL,
	TYPE varchar(20) NOT NULL,
	STATE int default 0 NOT NULL,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
create index KEYMAP_ID ON KEYMAP(ID);
CREATE INDEX KEYMAP_CORPID ON KEYMAP(CORPID);
CREATE INDEX KEYMAP_POSID ON KEYMAP(POSID);
CREATE INDEX KEYMAP_KEYCODE ON KEYMAP(KEYCODE);
CREATE INDEX KEYMAP_MODITIME ON KEYMAP(MODITIME);
";
                    break;
                // Deletion records naming a table (TBNAME), department and CODE. ID VARCHAR(100)
                // is the primary key and KD is separately unique.
                case "d_datadel":
                    // STATE defaults to 0 and is indexed, so rows can be selected by state, for
                    // example all rows still at 0. DEPART defaults to ''. CODE allows 50
                    // characters, wider than commodity codes.
                    ls_sql = @"CREATE TABLE D_DATADEL 
(
	ID VARCHAR(100) NOT NULL PRIMARY KEY,
	CORPID VARCHAR(30) NOT NULL,
	TBNAME  varchar(30) not null,
	DEPART varchar(10) DEFAULT  ''     not null,
	CODE    varchar(50) not null,
	STATE INT DEFAULT 0 NOT NULL,
	KD VARCHAR(50) NOT NULL DEFAULT '' UNIQUE,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX D_DATADEL_ID ON D_DATADEL(ID);
CREATE INDEX D_DATADEL_CORPID ON D_DATADEL(CORPID);
CREATE INDEX D_DATADEL_TBNAME ON D_DATADEL(TBNAME);
CREATE INDEX D_DATADEL_DEPART ON D_DATADEL(DEPART);
CREATE INDEX D_DATADEL_CODE ON D_DATADEL(CODE);
CREATE INDEX D_DATADEL_STATE ON D_DATADEL(STATE);
CREATE INDEX D_DATADEL_MODITIME ON D_DATADEL(MODITIME);";
                    break;
                // Sales line rows with POS, receipt and payment details. ND is the
                // auto-incremented key and KD has a unique index.
                case "rec_clea":
                    // ND is declared in the middle of the column list, so the column order for
                    // positional inserts is fixed by this text. KD is NOT NULL with no default, so
                    // an insert without KD is rejected instead of falling back to ''. AGIO
                    // NUMERIC(5,2) holds at most 999.99.
                    ls_sql = @"create table REC_CLEA 
(
    CORPID VARCHAR(30) NOT NULL,
    SELLDATE    datetime    not null,
    POSID   varchar(20) null,
    RECEIPT varchar(10) null,
    RECEID  varchar(10) null,
    CODE    varchar(16) null,
    AMOUNT  numeric(12, 4)  DEFAULT  0  null,
    SUM_SELL    numeric(12, 2)  DEFAULT  0  null,
    DEPART  varchar(10) null,
    DISCOUNT    numeric(12, 2)  DEFAULT  0  null,
    PRICE   numeric(12, 2)  DEFAULT  0  null,
    AGIO    numeric(5, 2)   null,
    TYPE    nvarchar(12)    null,
    REGION  varchar(4)  null,
    SELLER  varchar(4)  null,
    CARDID  varchar(16) null,
    PAYMENT varchar(10)    null,
    ND  INTEGER PRIMARY KEY  AUTO_INCREMENT,
    STATE   int DEFAULT  0  not null,
    BARCODE varchar(20) null,
    UNCODE VARCHAR(18) NULL,							
    ZG_AGIO numeric(12, 2)   null,
    SELLTYPE    int null,
	KD VARCHAR(40) NOT NULL
);
CREATE INDEX REC_CLEA_CORPID ON REC_CLEA(CORPID);
CREATE INDEX REC_CLEA_SELLDATE ON REC_CLEA(SELLDATE);
CREATE INDEX REC_CLEA_POSID ON REC_CLEA(POSID);
CREATE INDEX REC_CLEA_RECEIPT ON REC_CLEA(RECEIPT);
CREATE INDEX REC_CLEA_CODE ON REC_CLEA(CODE);
CREATE UNIQUE INDEX REC_CLEA_KD ON REC_CLEA(KD);";
                    break;
                // Points ledger rows per card and book, one row per KD through its unique index.
                case "account_integral":
                    // BUSDATE is a plain DATETIME, so fractional seconds are dropped: 10:15:30.600
                    // is stored with whole seconds. STATE, RESUME, SUM_PRICE and INTEGRAL are NOT
                    // NULL with no default. STATUS defaults to 0, and CODE and PROVIDER to ''.
                    ls_sql = @"CREATE TABLE ACCOUNT_INTEGRAL
(
	ND INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	BUSDATE DATETIME NOT NULL,
	BOOK_ID VARCHAR(30) NOT NULL,
	CARD_ID VARCHAR(30) NOT NULL,
	CARD_FACE VARCHAR(20) NULL,
	ORGAN VARCHAR(16) NULL,
	DEPART VARCHAR(10) NULL,
	ORDERID VARCHAR(32) NULL,
	BILLID  VARCHAR(32) NULL,
	CODE VARCHAR(30) NOT NULL DEFAULT '',
	RESUME  VARCHAR(10) NOT NULL,
	SUM_PRICE   NUMERIC(12,2)   NOT NULL,
	INTEGRAL    NUMERIC(12,2)   NOT NULL,
	STATE   INT NOT NULL,
	STATUS	INT NOT NULL DEFAULT 0,
	POSID   VARCHAR(20) NULL,
	RECEID VARCHAR(20) NULL,
	RECEIPT VARCHAR(20) NULL,
	PROVIDER VARCHAR(30) NOT NULL DEFAULT '',
	ORGAN_CODE  VARCHAR(10)  NULL,
	KD VARCHAR(50) NOT NULL,
	moditime TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX KD ON ACCOUNT_INTEGRAL(KD);
CREATE INDEX BUSDATE ON ACCOUNT_INTEGRAL(BUSDATE);
CREATE INDEX BOOK_ID ON ACCOUNT_INTEGRAL(BOOK_ID);
CREATE INDEX CARD_ID ON ACCOUNT_INTEGRAL(CARD_ID);
CREATE INDEX CARD_FACE ON ACCOUNT_INTEGRAL(CARD_FACE);
CREATE INDEX BILLID ON ACCOUNT_INTEGRAL(BILLID);
CREATE INDEX POSID ON ACCOUNT_INTEGRAL(POSID);
CREATE INDEX RECEIPT ON ACCOUNT_INTEGRAL(RECEIPT);
CREATE INDEX ORGAN_CODE ON ACCOUNT_INTEGRAL(ORGAN_CODE);
";
                    break;
                // Same columns as ACCOUNT_INTEGRAL, with its own set of indexes.
                case "account_integral_bak":
                    // BUSDATE is DATETIME(3) here, keeping milliseconds such as 10:15:30.600,
                    // whereas ACCOUNT_INTEGRAL stores whole seconds. The unique KD index is
                    // created last in this script rather than first.
                    ls_sql = @"CREATE TABLE ACCOUNT_INTEGRAL_BAK
(
	ND INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	BUSDATE DATETIME(3) NOT NULL,
	BOOK_ID VARCHAR(30) NOT NULL,
	CARD_ID VARCHAR(30) NOT NULL,
	CARD_FACE VARCHAR(20) NULL,
	ORGAN VARCHAR(16) NULL,
	DEPART VARCHAR(10) NULL,
	ORDERID VARCHAR(32) NULL,
	BILLID  VARCHAR(32) NULL,
	CODE VARCHAR(30) NOT NULL DEFAULT '',
	RESUME  VARCHAR(10) NOT NULL,
	SUM_PRICE   NUMERIC(12,2)   NOT NULL,
	INTEGRAL    NUMERIC(12,2)   NOT NULL,
	STATE   INT NOT NULL,
	STATUS	INT NOT NULL DEFAULT 0,
	POSID   VARCHAR(20) NULL,
	RECEID VARCHAR(20) NULL,
	RECEIPT VARCHAR(20) NULL,
	PROVIDER VARCHAR(30) NOT NULL DEFAULT '',
	ORGAN_CODE  VARCHAR(10)  NULL,
	KD VARCHAR(50) NOT NULL,
	moditime TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX BUSDATE ON ACCOUNT_INTEGRAL_BAK(BUSDATE);
CREATE INDEX BOOK_ID ON ACCOUNT_INTEGRAL_BAK(BOOK_ID);
CREATE INDEX CARD_ID ON ACCOUNT_INTEGRAL_BAK(CARD_ID);
CREATE INDEX CARD_FACE ON ACCOUNT_INTEGRAL_BAK(CARD_FACE);
CREATE INDEX BILLID ON ACCOUNT_INTEGRAL_BAK(BILLID);
CREATE INDEX POSID ON ACCOUNT_INTEGRAL_BAK(POSID);
CREATE INDEX RECEIPT ON ACCOUNT_INTEGRAL_BAK(RECEIPT);
CREATE INDEX ORGAN_CODE ON ACCOUNT_INTEGRAL_BAK(ORGAN_CODE);
CREATE UNIQUE INDEX KD ON ACCOUNT_INTEGRAL_BAK(KD);
";
                    break;
                // Points ledger at commodity level. It has the same columns and the same unique KD
                // index as ACCOUNT_INTEGRAL.
                case "account_integral_comm":
                    // CODE defaults to '' but is the column that carries the commodity code for
                    // these rows. BUSDATE is whole-second DATETIME.
                    ls_sql = @"CREATE TABLE ACCOUNT_INTEGRAL_COMM
(
	ND INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	BUSDATE DATETIME NOT NULL,
	BOOK_ID VARCHAR(30) NOT NULL,
	CARD_ID VARCHAR(30) NOT NULL,
	CARD_FACE VARCHAR(20) NULL,
	ORGAN VARCHAR(16) NULL,
	DEPART VARCHAR(10) NULL,
	ORDERID VARCHAR(32) NULL,
	BILLID  VARCHAR(32) NULL,
	CODE VARCHAR(30) NOT NULL DEFAULT '',
	RESUME  VARCHAR(10) NOT NULL,
	SUM_PRICE   NUMERIC(12,2)   NOT NULL,
	INTEGRAL    NUMERIC(12,2)   NOT NULL,
	STATE   INT NOT NULL,
	STATUS	INT NOT NULL DEFAULT 0,
	POSID   VARCHAR(20) NULL,
	RECEID VARCHAR(20) NULL,
	RECEIPT VARCHAR(20) NULL,
	PROVIDER VARCHAR(30) NOT NULL DEFAULT '',
	ORGAN_CODE  VARCHAR(10)  NULL,
	KD VARCHAR(50) NOT NULL,
	moditime TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX KD ON ACCOUNT_INTEGRAL_COMM(KD);
CREATE INDEX BUSDATE ON ACCOUNT_INTEGRAL_COMM(BUSDATE);
CREATE INDEX BOOK_ID ON ACCOUNT_INTEGRAL_COMM(BOOK_ID);
CREATE INDEX CARD_ID ON ACCOUNT_INTEGRAL_COMM(CARD_ID);
CREATE INDEX CARD_FACE ON ACCOUNT_INTEGRAL_COMM(CARD_FACE);
CREATE INDEX BILLID ON ACCOUNT_INTEGRAL_COMM(BILLID);
CREATE INDEX POSID ON ACCOUNT_INTEGRAL_COMM(POSID);
CREATE INDEX RECEIPT ON ACCOUNT_INTEGRAL_COMM(RECEIPT);
CREATE INDEX ORGAN_CODE ON ACCOUNT_INTEGRAL_COMM(ORGAN_CODE);
";
                    break;
                // Same columns as ACCOUNT_INTEGRAL_COMM, with BUSDATE at millisecond precision.
                case "account_integral_comm_bak":
                    // KD is VARCHAR(40) here against VARCHAR(50) in ACCOUNT_INTEGRAL_COMM, so a
                    // 45-character KD fits that table but not this one. BUSDATE is DATETIME(3).
                    ls_sql = @"CREATE TABLE ACCOUNT_INTEGRAL_COMM_BAK
(
	ND INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	BUSDATE DATETIME(3) NOT NULL,
	BOOK_ID VARCHAR(30) NOT NULL,
	CARD_ID VARCHAR(30) NOT NULL,
	CARD_FACE VARCHAR(20) NULL,
	ORGAN VARCHAR(16) NULL,
	DEPART VARCHAR(10) NULL,
	ORDERID VARCHAR(32) NULL,
	BILLID  VARCHAR(32) NULL,
	CODE VARCHAR(30) NOT NULL DEFAULT '',
	RESUME  VARCHAR(10) NOT NULL,
	SUM_PRICE   NUMERIC(12,2)   NOT NULL,
	INTEGRAL    NUMERIC(12,2)   NOT NULL,
	STATE   INT NOT NULL,
	STATUS	INT NOT NULL DEFAULT 0,
	POSID   VARCHAR(20) NULL,
	RECEID VARCHAR(20) NULL,
	RECEIPT VARCHAR(20) NULL,
	PROVIDER VARCHAR(30) NOT NULL DEFAULT '',
	ORGAN_CODE  VARCHAR(10)  NULL,
	KD VARCHAR(40) NOT NULL,
	moditime TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX BUSDATE ON ACCOUNT_INTEGRAL_COMM_BAK(BUSDATE);
CREATE INDEX BOOK_ID ON ACCOUNT_INTEGRAL_COMM_BAK(BOOK_ID);
CREATE INDEX CARD_ID ON ACCOUNT_INTEGRAL_COMM_BAK(CARD_ID);
CREATE INDEX CARD_FACE ON ACCOUNT_INTEGRAL_COMM_BAK(CARD_FACE);
CREATE INDEX BILLID ON ACCOUNT_INTEGRAL_COMM_BAK(BILLID);
CREATE INDEX POSID ON ACCOUNT_INTEGRAL_COMM_BAK(POSID);
CREATE INDEX RECEIPT ON ACCOUNT_INTEGRAL_COMM_BAK(RECEIPT);
CREATE INDEX ORGAN_CODE ON ACCOUNT_INTEGRAL_COMM_BAK(ORGAN_CODE);
CREATE UNIQUE INDEX KD ON ACCOUNT_INTEGRAL_COMM_BAK(KD);
";
                    break;
                // Coupon or voucher ledger, one row per KD. CARD_NUM, CARD_TYPE, NATURE and
                // ACCEPTID are required.
                case "account_wkq":
                    // BOOK_ID, CARD_ID and CARD_FACE default to '', but CARD_NUM has no default
                    // and must be given. SUM_SELL and MONEY default to 0. KD is VARCHAR(40),
                    // UNIQUE with default '', so only one row can omit it.
                    ls_sql = @"CREATE TABLE ACCOUNT_WKQ
(
	ND INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	BUSDATE DATETIME NOT NULL,
	BOOK_ID VARCHAR(32) NOT NULL DEFAULT '',
	CARD_ID VARCHAR(30) NOT NULL DEFAULT '',
	CARD_FACE VARCHAR(30) NOT NULL DEFAULT '',
	CARD_NUM VARCHAR(30) NOT NULL,
	BILLID  VARCHAR(32) NULL,
	RESUME  VARCHAR(10) NULL,
	CARD_TYPE VARCHAR(30) NOT NULL,
	NATURE VARCHAR(20) NOT NULL,
	ACCEPTID VARCHAR(30) NOT NULL,
	SUM_SELL NUMERIC(12,2) DEFAULT 0 NOT NULL,
	MONEY   NUMERIC(12,2)   DEFAULT  0  NOT NULL,
	STATE   INT NOT NULL,
	ORGAN   VARCHAR(10) NULL,
	DEPART  VARCHAR(16) NULL,
	POSID VARCHAR(30) NULL,
	RECEID VARCHAR(30) NULL,
	RECEIPT VARCHAR(30) NULL,
	ORDERID VARCHAR(30) NULL,
	KD VARCHAR(40) NOT NULL DEFAULT '' UNIQUE,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX BUSDATE ON ACCOUNT_WKQ(BUSDATE);
CREATE INDEX BOOK_ID ON ACCOUNT_WKQ(BOOK_ID);
CREATE INDEX card_face ON ACCOUNT_WKQ(card_face);
CREATE INDEX CARD_id ON ACCOUNT_WKQ(CARD_ID);
CREATE INDEX BILLID ON ACCOUNT_WKQ(BILLID);
CREATE INDEX NATURE ON ACCOUNT_WKQ(NATURE);
CREATE INDEX ORGAN ON ACCOUNT_WKQ(ORGAN);
CREATE INDEX ORDERID ON ACCOUNT_WKQ(ORDERID);
CREATE INDEX CARD_NUM ON ACCOUNT_WKQ(CARD_NUM);";
                    break;
                // Same columns and indexes as ACCOUNT_WKQ under its own table name.
                case "account_wkq_bak":
                    // KD is VARCHAR(40) here as well, so keys that fit ACCOUNT_WKQ also fit this
                    // table.
                    ls_sql = @"CREATE TABLE ACCOUNT_WKQ_BAK
(
	ND INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	BUSDATE DATETIME NOT NULL,
	BOOK_ID VARCHAR(32) NOT NULL DEFAULT '',
	CARD_ID VARCHAR(30) NOT NULL DEFAULT '',
	CARD_FACE VARCHAR(30) NOT NULL DEFAULT '',
	CARD_NUM VARCHAR(30) NOT NULL,
	BILLID  VARCHAR(32) NULL,
	RESUME  VARCHAR(10) NULL,
	CARD_TYPE VARCHAR(30) NOT NULL,
	NATURE VARCHAR(20) NOT NULL,
	ACCEPTID VARCHAR(30) NOT NULL,
	SUM_SELL NUMERIC(12,2) DEFAULT 0 NOT NULL,
	MONEY   NUMERIC(12,2)   DEFAULT  0  NOT NULL,
	STATE   INT NOT NULL,
	ORGAN   VARCHAR(10) NULL,
	DEPART  VARCHAR(16) NULL,
	POSID VARCHAR(30) NULL,
	RECEID VARCHAR(30) NULL,
	RECEIPT VARCHAR(30) NULL,
	ORDERID VARCHAR(30) NULL,
	KD VARCHAR(40) NOT NULL DEFAULT '' UNIQUE,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX BUSDATE ON ACCOUNT_WKQ_BAK(BUSDATE);
CREATE INDEX BOOK_ID ON ACCOUNT_WKQ_BAK(BOOK_ID);
CREATE INDEX card_face ON ACCOUNT_WKQ_BAK(card_face);
CREATE INDEX CARD_id ON ACCOUNT_WKQ_BAK(CARD_ID);
CREATE INDEX BILLID ON ACCOUNT_WKQ_BAK(BILLID);
CREATE INDEX NATURE ON ACCOUNT_WKQ_BAK(NATURE);
CREATE INDEX ORGAN ON ACCOUNT_WKQ_BAK(ORGAN);
CREATE INDEX ORDERID ON ACCOUNT_WKQ_BAK(ORDERID);
CREATE INDEX CARD_NUM ON ACCOUNT_WKQ_BAK(CARD_NUM);";
                    break;
                // Same layout as ACCOUNT_WKQ plus STATU, which defaults to 0.
                case "account_coup":
                    // KD widens to VARCHAR(50) here. STATU is NOT NULL with default 0, so rows
                    // inserted without it start at 0 alongside the required STATE.
                    ls_sql = @"CREATE TABLE ACCOUNT_COUP
(
	ND INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	BUSDATE DATETIME NOT NULL,
	BOOK_ID VARCHAR(32) NOT NULL DEFAULT '',
	CARD_ID VARCHAR(30) NOT NULL DEFAULT '',
	CARD_FACE VARCHAR(30) NOT NULL DEFAULT '',
	CARD_NUM VARCHAR(30) NOT NULL,
	BILLID  VARCHAR(32) NULL,
	RESUME  VARCHAR(10) NULL,
	CARD_TYPE VARCHAR(30) NOT NULL,
	NATURE VARCHAR(20) NOT NULL,
	ACCEPTID VARCHAR(30) NOT NULL,
	SUM_SELL NUMERIC(12,2) DEFAULT 0 NOT NULL,
	MONEY   NUMERIC(12,2)   DEFAULT  0  NOT NULL,
	STATE   INT NOT NULL,
	STATU INT DEFAULT 0 NOT NULL,
	ORGAN   VARCHAR(10) NULL,
	DEPART  VARCHAR(16) NULL,
	POSID VARCHAR(30) NULL,
	RECEID VARCHAR(30) NULL,
	RECEIPT VARCHAR(30) NULL,
	ORDERID VARCHAR(30) NULL,
	KD VARCHAR(50) NOT NULL DEFAULT '' UNIQUE,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX BUSDATE ON ACCOUNT_COUP(BUSDATE);
CREATE INDEX BOOK_ID ON ACCOUNT_COUP(BOOK_ID);
CREATE INDEX card_face ON ACCOUNT_COUP(card_face);
CREATE INDEX CARD_id ON ACCOUNT_COUP(CARD_ID);
CREATE INDEX BILLID ON ACCOUNT_COUP(BILLID);
CREATE INDEX NATURE ON ACCOUNT_COUP(NATURE);
CREATE INDEX ORGAN ON ACCOUNT_COUP(ORGAN);
CREATE INDEX ORDERID ON ACCOUNT_COUP(ORDERID);
CREATE INDEX CARD_NUM ON ACCOUNT_COUP(CARD_NUM);";
                    break;
                // Same columns and indexes as ACCOUNT_COUP under its own table name.
                case "account_coup_bak":
                    // KD is VARCHAR(50) and STATU defaults to 0, matching ACCOUNT_COUP column for
                    // column.
                    ls_sql = @"CREATE TABLE ACCOUNT_COUP_BAK
(
	ND INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	BUSDATE DATETIME NOT NULL,
	BOOK_ID VARCHAR(32) NOT NULL DEFAULT '',
	CARD_ID VARCHAR(30) NOT NULL DEFAULT '',
	CARD_FACE VARCHAR(30) NOT NULL DEFAULT '',
	CARD_NUM VARCHAR(30) NOT NULL,
	BILLID  VARCHAR(32) NULL,
	RESUME  VARCHAR(10) NULL,
	CARD_TYPE VARCHAR(30) NOT NULL,
	NATURE VARCHAR(20) NOT NULL,
	ACCEPTID VARCHAR(30) NOT NULL,
	SUM_SELL NUMERIC(12,2) DEFAULT 0 NOT NULL,
	MONEY   NUMERIC(12,2)   DEFAULT  0  NOT NULL,
	STATE   INT NOT NULL,
	STATU INT DEFAULT 0 NOT NULL,
	ORGAN   VARCHAR(10) NULL,
	DEPART  VARCHAR(16) NULL,
	POSID VARCHAR(30) NULL,
	RECEID VARCHAR(30) NULL,
	RECEIPT VARCHAR(30) NULL,
	ORDERID VARCHAR(30) NULL,
	KD VARCHAR(50) NOT NULL DEFAULT '' UNIQUE,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX BUSDATE ON ACCOUNT_COUP_BAK(BUSDATE);
CREATE INDEX BOOK_ID ON ACCOUNT_COUP_BAK(BOOK_ID);
CREATE INDEX card_face ON ACCOUNT_COUP_BAK(card_face);
CREATE INDEX CARD_id ON ACCOUNT_COUP_BAK(CARD_ID);
CREATE INDEX BILLID ON ACCOUNT_COUP_BAK(BILLID);
CREATE INDEX NATURE ON ACCOUNT_COUP_BAK(NATURE);
CREATE INDEX ORGAN ON ACCOUNT_COUP_BAK(ORGAN);
CREATE INDEX ORDERID ON ACCOUNT_COUP_BAK(ORDERID);
CREATE INDEX CARD_NUM ON ACCOUNT_COUP_BAK(CARD_NUM);";
                    break;
                // Same columns as ACCOUNT_WKQ plus STATU, with KD at VARCHAR(40).
                case "wkq_process":
                    // STATU is NOT NULL with default 0. The index set matches ACCOUNT_WKQ, so
                    // lookups by CARD_NUM, ORDERID or NATURE behave the same on both tables.
                    ls_sql = @"CREATE TABLE WKQ_PROCESS
(
	ND INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	BUSDATE DATETIME NOT NULL,
	BOOK_ID VARCHAR(32) NOT NULL DEFAULT '',
	CARD_ID VARCHAR(30) NOT NULL DEFAULT '',
	CARD_FACE VARCHAR(30) NOT NULL DEFAULT '',
	CARD_NUM VARCHAR(30) NOT NULL,
	BILLID  VARCHAR(32) NULL,
	RESUME  VARCHAR(10) NULL,
	CARD_TYPE VARCHAR(30) NOT NULL,
	NATURE VARCHAR(20) NOT NULL,
	ACCEPTID VARCHAR(30) NOT NULL,
	SUM_SELL NUMERIC(12,2) DEFAULT 0 NOT NULL,
	MONEY   NUMERIC(12,2)   DEFAULT  0  NOT NULL,
	STATE   INT NOT NULL,
	STATU INT NOT NULL DEFAULT 0,
	ORGAN   VARCHAR(10) NULL,
	DEPART  VARCHAR(16) NULL,
	POSID VARCHAR(30) NULL,
	RECEID VARCHAR(30) NULL,
	RECEIPT VARCHAR(30) NULL,
	ORDERID VARCHAR(30) NULL,
	KD VARCHAR(40) NOT NULL DEFAULT '' UNIQUE,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX BUSDATE ON WKQ_PROCESS(BUSDATE);
CREATE INDEX BOOK_ID ON WKQ_PROCESS(BOOK_ID);
CREATE INDEX card_face ON WKQ_PROCESS(card_face);
CREATE INDEX CARD_id ON WKQ_PROCESS(CARD_ID);
CREATE INDEX BILLID ON WKQ_PROCESS(BILLID);
CREATE INDEX NATURE ON WKQ_PROCESS(NATURE);
CREATE INDEX ORGAN ON WKQ_PROCESS(ORGAN);
CREATE INDEX ORDERID ON WKQ_PROCESS(ORDERID);
CREATE INDEX CARD_NUM ON WKQ_PROCESS(CARD_NUM);";
                    break;
                // Stored-value card ledger with a BALANCE column and CS. It has no CARD_NUM or
                // CARD_TYPE, unlike the voucher tables.
                case "account_card":
                    // BUSDATE is DATETIME(3), keeping milliseconds. BALANCE defaults to 0 and is
                    // NOT NULL. KD is VARCHAR(50), UNIQUE with default ''. The index list adds no
                    // CARD_NUM index because the column does not exist here.
                    ls_sql = @"CREATE TABLE ACCOUNT_CARD
(
	ND INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	BUSDATE DATETIME(3) NOT NULL,
	book_id VARCHAR(32) NOT NULL,
	CARD_ID VARCHAR(30) NOT NULL,
	card_FACE VARCHAR(30) NULL,
	BILLID  VARCHAR(32) NULL,
	RESUME  VARCHAR(10) NULL,
	NATURE VARCHAR(20) NOT NULL,
	ACCEPTID VARCHAR(30) NOT NULL,
	SUM_SELL NUMERIC(12,2) DEFAULT 0 NOT NULL,
	MONEY   NUMERIC(12,2)   DEFAULT  0  NOT NULL,
	STATE   INT NOT NULL,
	STATU	INT DEFAULT 0 NOT NULL,
	ORGAN   VARCHAR(10) NULL,
	DEPART  VARCHAR(16) NULL,
	POSID VARCHAR(30) NULL,
	RECEID VARCHAR(30) NULL,
	RECEIPT VARCHAR(30) NULL,
	ORDERID VARCHAR(30) NULL,
	BALANCE NUMERIC(12,2) DEFAULT 0 NOT NULL,	
	CS VARCHAR(40) NULL,
	KD VARCHAR(50) NOT NULL DEFAULT '' UNIQUE,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX BUSDATE ON ACCOUNT_CARD(BUSDATE);
CREATE INDEX BOOK_ID ON ACCOUNT_CARD(BOOK_ID);
CREATE INDEX card_face ON ACCOUNT_CARD(card_face);
CREATE INDEX CARD_id ON ACCOUNT_CARD(CARD_ID);
CREATE INDEX BILLID ON ACCOUNT_CARD(BILLID);
CREATE INDEX NATURE ON ACCOUNT_CARD(NATURE);
CREATE INDEX ORGAN ON ACCOUNT_CARD(ORGAN);
CREATE INDEX ORDERID ON ACCOUNT_CARD(ORDERID);
";
                    break;
                // Same columns and indexes as ACCOUNT_CARD under its own table name.
                case "account_card_bak":
                    // BUSDATE keeps milliseconds, and KD is VARCHAR(50), unique with default '',
                    // the same as ACCOUNT_CARD.
                    ls_sql = @"CREATE TABLE ACCOUNT_CARD_BAK
(
	ND INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	BUSDATE DATETIME(3) NOT NULL,
	book_id VARCHAR(32) NOT NULL,
	CARD_ID VARCHAR(30) NOT NULL,
	card_FACE VARCHAR(30) NULL,
	BILLID  VARCHAR(32) NULL,
	RESUME  VARCHAR(10) NULL,
	NATURE VARCHAR(20) NOT NULL,
	ACCEPTID VARCHAR(30) NOT NULL,
	SUM_SELL NUMERIC(12,2) DEFAULT 0 NOT NULL,
	MONEY   NUMERIC(12,2)   DEFAULT  0  NOT NULL,
	STATE   INT NOT NULL,
	STATU	INT DEFAULT 0 NOT NULL,
	ORGAN   VARCHAR(10) NULL,
	DEPART  VARCHAR(16) NULL,
	POSID VARCHAR(30) NULL,
	RECEID VARCHAR(30) NULL,
	RECEIPT VARCHAR(30) NULL,
	ORDERID VARCHAR(30) NULL,
	BALANCE NUMERIC(12,2) DEFAULT 0 NOT NULL,	
	CS VARCHAR(40) NULL,
	KD VARCHAR(50) NOT NULL DEFAULT '' UNIQUE,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX BUSDATE ON ACCOUNT_CARD_BAK(BUSDATE);
CREATE INDEX BOOK_ID ON ACCOUNT_CARD_BAK(BOOK_ID);
CREATE INDEX card_face ON ACCOUNT_CARD_BAK(card_face);
CREATE INDEX CARD_id ON ACCOUNT_CARD_BAK(CARD_ID);
CREATE INDEX BILLID ON ACCOUNT_CARD_BAK(BILLID);
CREATE INDEX NATURE ON ACCOUNT_CARD_BAK(NATURE);
CREATE INDEX ORGAN ON ACCOUNT_CARD_BAK(ORGAN);
CREATE INDEX ORDERID ON ACCOUNT_CARD_BAK(ORDERID);
";
                    break;
                // Daily sales line rows with ND as the auto key and KD unique.
                case "sell_waste_day":
                    // SELLDATE and SELLTIME are DATETIME(3), keeping milliseconds. KD is NOT NULL
                    // and UNIQUE with no default, so every insert must name it. SELLTYPE defaults
                    // to 1 and BARCODE to ''. There is no MODITIME column in this table.
                    ls_sql = @"create table SELL_WASTE_DAY 
(
	CORPID VARCHAR(30) NOT NULL,
	SELLDATE    datetime(3) not null,
	POSID   varchar(20) null,
	RECEIPT varchar(10) null,
	RECEID  varchar(20) null,
	CLASS	VARCHAR(20) default '' null,
	CODE    varchar(16) null,
	AMOUNT  numeric(12, 4)  DEFAULT  0  null,
	SUM_SELL    numeric(12, 2)  DEFAULT  0  null,
	DEPART  varchar(10) null,
	DISCOUNT    numeric(12, 2)  DEFAULT  0  null,
	PRICE   numeric(12, 2)  DEFAULT  0  null,
	AGIO    numeric(5, 2)   null,
	TYPE    varchar(10) null,
	REGION  varchar(10) null,
	SELLER  varchar(10) null,
	CARDID  varchar(30) null,
	CARD_FACE VARCHAR(30) NULL,
	PAYMENT varchar(10) null,
	ND  INTEGER PRIMARY KEY  AUTO_INCREMENT,
	STATE   int DEFAULT  0  not null,
	BARCODE varchar(20) DEFAULT  ''     null,
	UNCODE VARCHAR(30) NULL,
	ZG_AGIO numeric(10,2)   null,
	SELLTYPE    int DEFAULT  1  null,
	CLIENT VARCHAR(30) NULL,
	BILLID VARCHAR(40) NULL,
	KD VARCHAR(40) NOT NULL UNIQUE,
	SELLTIME DATETIME(3) NULL
);
CREATE INDEX SELL_WASTE_DAY_CORPID ON SELL_WASTE_DAY(CORPID);
create index SELL_WASTE_DAY_CODE on SELL_WASTE_DAY (CODE);
create index SELL_WASTE_DAY_DEPART on SELL_WASTE_DAY (DEPART);
create index SELL_WASTE_DAY_SELLDATE on SELL_WASTE_DAY (SELLDATE);
create index SELL_WASTE_DAY_RECEID ON SELL_WASTE_DAY(RECEID);
create index SELL_WASTE_DAY_RECEIPT ON SELL_WASTE_DAY(RECEIPT);
create index SELL_WASTE_DAY_TYPE ON SELL_WASTE_DAY(TYPE);
create index SELL_WASTE_DAY_SELLTIME ON SELL_WASTE_DAY(SELLTIME);
";
                    break;
                // Same columns as SELL_WASTE_DAY plus LINE_NO and MODITIME.
                case "sell_waste_disc":
                    // LINE_NO is NOT NULL with no default, so every insert must provide the line
                    // number. MODITIME is set on insert and refreshed on change. The rest of the
                    // columns and indexes mirror SELL_WASTE_DAY under SELL_WASTE_DISC names.
                    ls_sql = @"create table SELL_WASTE_DISC 
(
	CORPID VARCHAR(30) NOT NULL,
	SELLDATE    datetime(3) not null,
	POSID   varchar(20) null,
	RECEIPT varchar(10) null,
	RECEID  varchar(20) null,
	CLASS	VARCHAR(20) default '' null,
	CODE    varchar(16) null,
	LINE_NO INT NOT NULL,
	AMOUNT  numeric(12, 4)  DEFAULT  0  null,
	SUM_SELL    numeric(12, 2)  DEFAULT  0  null,
	DEPART  varchar(10) null,
	DISCOUNT    numeric(12, 2)  DEFAULT  0  null,
	PRICE   numeric(12, 2)  DEFAULT  0  null,
	AGIO    numeric(5, 2)   null,
	TYPE    varchar(10) null,
	REGION  varchar(10) null,
	SELLER  varchar(10) null,
	CARDID  varchar(30) null,
	CARD_FACE VARCHAR(30) NULL,
	PAYMENT varchar(10) null,
	ND  INTEGER PRIMARY KEY  AUTO_INCREMENT,
	STATE   int DEFAULT  0  not null,
	BARCODE varchar(20) DEFAULT  ''     null,
	UNCODE VARCHAR(30) NULL,
	ZG_AGIO numeric(10,2)   null,
	SELLTYPE    int DEFAULT  1  null,
	CLIENT VARCHAR(30) NULL,
	BILLID VARCHAR(40) NULL,
	KD VARCHAR(40) NOT NULL UNIQUE,
	SELLTIME DATETIME(3) NULL,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX SELL_WASTE_DISC_CORPID ON SELL_WASTE_DISC(CORPID);
create index SELL_WASTE_DISC_CODE on SELL_WASTE_DISC (CODE);
create index SELL_WASTE_DISC_DEPART on SELL_WASTE_DISC (DEPART);
create index SELL_WASTE_DISC_SELLDATE on SELL_WASTE_DISC (SELLDATE);
create index SELL_WASTE_DISC_RECEID ON SELL_WASTE_DISC(RECEID);
create index SELL_WASTE_DISC_RECEIPT ON SELL_WASTE_DISC(RECEIPT);
create index SELL_WASTE_DISC_TYPE ON SELL_WASTE_DISC(TYPE);
create index SELL_WASTE_DISC_SELLTIME ON SELL_WASTE_DISC(SELLTIME);
";
                    break;
                // Same columns as SELL_WASTE_DISC except MODITIME, which this table does not have.
                case "sell_waste_disc_bak":
                    // Because MODITIME is absent, a positional copy from SELL_WASTE_DISC carries
                    // one column too many. Copies between the two tables need an explicit column
                    // list.
                    ls_sql = @"create table SELL_WASTE_DISC_BAK 
(
	CORPID VARCHAR(30) NOT NULL,
	SELLDATE    datetime(3) not null,
	POSID   varchar(20) null,
	RECEIPT varchar(10) null,
	RECEID  varchar(20) null,
	CLASS	VARCHAR(20) default '' null,
	CODE    varchar(16) null,
	LINE_NO INT NOT NULL,
	AMOUNT  numeric(12, 4)  DEFAULT  0  null,
	SUM_SELL    numeric(12, 2)  DEFAULT  0  null,
	DEPART  varchar(10) null,
	DISCOUNT    numeric(12, 2)  DEFAULT  0  null,
	PRICE   numeric(12, 2)  DEFAULT  0  null,
	AGIO    numeric(5, 2)   null,
	TYPE    varchar(10) null,
	REGION  varchar(10) null,
	SELLER  varchar(10) null,
	CARDID  varchar(30) null,
	CARD_FACE VARCHAR(30) NULL,
	PAYMENT varchar(10) null,
	ND  INTEGER PRIMARY KEY  AUTO_INCREMENT,
	STATE   int DEFAULT  0  not null,
	BARCODE varchar(20) DEFAULT  ''     null,
	UNCODE VARCHAR(30) NULL,
	ZG_AGIO numeric(10,2)   null,
	SELLTYPE    int DEFAULT  1  null,
	CLIENT VARCHAR(30) NULL,
	BILLID VARCHAR(40) NULL,
	KD VARCHAR(40) NOT NULL UNIQUE,
	SELLTIME DATETIME(3) NULL
);
CREATE INDEX SELL_WASTE_DISC_BAK_CORPID ON SELL_WASTE_DISC_BAK(CORPID);
create index SELL_WASTE_DISC_BAK_CODE on SELL_WASTE_DISC_BAK (CODE);
create index SELL_WASTE_DISC_BAK_DEPART on SELL_WASTE_DISC_BAK (DEPART);
create index SELL_WASTE_DISC_BAK_SELLDATE on SELL_WASTE_DISC_BAK (SELLDATE);
create index SELL_WASTE_DISC_BAK_RECEID ON SELL_WASTE_DISC_BAK(RECEID);
create index SELL_WASTE_DISC_BAK_RECEIPT ON SELL_WASTE_DISC_BAK(RECEIPT);
create index SELL_WASTE_DISC_BAK_TYPE ON SELL_WASTE_DISC_BAK(TYPE);
create index SELL_WASTE_DISC_BAK_SELLTIME ON SELL_WASTE_DISC_BAK(SELLTIME);
";
                    break;
                // Same columns and index pattern as SELL_WASTE_DAY.
                case "sell_waste_bak":
                    // KD here declares DEFAULT '' in addition to NOT NULL UNIQUE. An insert may
                    // omit KD once, after which a second omission collides on the empty string.
                    ls_sql = @"create table SELL_WASTE_BAK 
(
	CORPID VARCHAR(30) NOT NULL,
	SELLDATE    datetime(3)    not null,
	POSID   varchar(20) null,
	RECEIPT varchar(10) null,
	RECEID  varchar(20) null,
	CLASS	VARCHAR(20) DEFAULT '' null,
	CODE    varchar(16) null,
	AMOUNT  numeric(12, 4)  DEFAULT  0  null,
	SUM_SELL    numeric(12, 2)  DEFAULT  0  null,
	DEPART  varchar(10) null,
	DISCOUNT    numeric(12, 2)  DEFAULT  0  null,
	PRICE   numeric(12, 2)  DEFAULT  0  null,
	AGIO    numeric(5, 2)   null,
	TYPE    varchar(10) null,
	REGION  varchar(10) null,
	SELLER  varchar(10) null,
	CARDID  varchar(30) null,
	CARD_FACE VARCHAR(30) NULL,
	PAYMENT varchar(10) null,
	ND  INTEGER PRIMARY KEY  AUTO_INCREMENT,
	STATE   int DEFAULT  0  not null,
	BARCODE varchar(20) DEFAULT  ''     null,
	UNCODE VARCHAR(30) NULL,
	ZG_AGIO numeric(10, 2)   null,
	SELLTYPE    int DEFAULT  1  null,
	CLIENT VARCHAR(30) NULL,
	BILLID VARCHAR(40) NULL,
	KD VARCHAR(40) DEFAULT '' NOT NULL UNIQUE,
	SELLTIME DATETIME(3) NULL
);
CREATE INDEX SELL_WASTE_BAK_CORPID ON SELL_WASTE_BAK(CORPID);
create index SELL_WASTE_BAK_CODE on SELL_WASTE_BAK (CODE);
create index SELL_WASTE_BAK_DEPART on SELL_WASTE_BAK (DEPART);
create index SELL_WASTE_BAK_SELLDATE on SELL_WASTE_BAK (SELLDATE);
create index SELL_WASTE_BAK_RECEID ON SELL_WASTE_BAK(RECEID);
create index SELL_WASTE_BAK_RECEIPT ON SELL_WASTE_BAK(RECEIPT);
create index SELL_WASTE_BAK_TYPE ON SELL_WASTE_BAK(TYPE);
create index SELL_WASTE_BAK_SELLTIME ON SELL_WASTE_BAK(SELLTIME);
";
                    break;
                // Sales header table. ID is an auto-incremented primary key, so each inserted sale
                // receives its number from the database.
                case "sales":
                    // Discount defaults to 100 while Rebate and RuleCut default to 0. ReturnGoods
                    // defaults to 1 and LINE_NO to 0. VIP_HANDSET is VARCHAR(10) with default
                    // 'NO'. SELLDATE keeps milliseconds. RECEIPT is CHAR(8), so a receipt number
                    // longer than eight characters does not fit.
                    ls_sql = @"CREATE TABLE SALES (
	ID INTEGER not null AUTO_INCREMENT PRIMARY KEY,
	SELLDATE datetime(3) NOT NULL,
	POSID char(20) NULL,
	RECEIPT char(8) NULL,
	RECEID char(10) NULL,
	SELLER char(10) NULL,
	CLIENT VARCHAR(20) NULL,
	CARDID char(30) NULL,
	CARD_FACE varchar(30) null,
	CARDTYPE char(2) NULL,
	Suspend smallint NULL DEFAULT 0,
	Rebate decimal(18,2) NULL DEFAULT 0,
	RuleCut decimal(18,2) NULL DEFAULT 0,
	Discount decimal(18,2) NULL DEFAULT 100,
	REGION char(4) NULL,
	INTEGRAL decimal(12,2) null,
	INTEGRAL_ALL decimal(12,2) null,
	ReturnGoods smallint NOT NULL DEFAULT 1,
	LINE_NO int NOT NULL DEFAULT 0,
	XJ decimal(12,2) null,
	roomid varchar(10) NULL,
	VIP_HANDSET varchar(10) NULL DEFAULT 'NO' 
 );
 CREATE INDEX SALES_SELLDATE ON SALES(SELLDATE);
 CREATE INDEX SALES_POSID ON SALES(POSID);
 CREATE INDEX SALES_RECEIPT ON SALES(RECEIPT);
 CREATE INDEX SALES_CARDID ON SALES(CARDID);";
                    break;
                // Same columns as SALES, but ID is a plain INT primary key with no AUTO_INCREMENT.
                case "sales_bak":
                    // Because ID is not generated here, every insert must supply ID, and a row
                    // copied from SALES can keep the number it had there.
                    ls_sql = @"CREATE TABLE SALES_BAK (
	ID int NOT NULL PRIMARY KEY,
	SELLDATE datetime(3) NOT NULL,
	POSID char(20) NULL,
	RECEIPT char(8) NULL,
	RECEID char(10) NULL,
	SELLER char(10) NULL,
	CLIENT VARCHAR(20) NULL,
	CARDID char(30) NULL,
	CARD_FACE varchar(30) null,
	CARDTYPE char(2) NULL,
	Suspend smallint NULL DEFAULT 0,
	Rebate decimal(18,2) NULL DEFAULT 0,
	RuleCut decimal(18,2) NULL DEFAULT 0,
	Discount decimal(18,2) NULL DEFAULT 100,
	REGION char(4) NULL,
	INTEGRAL decimal(12,2) null,
	INTEGRAL_ALL decimal(12,2) null,
	ReturnGoods smallint NOT NULL DEFAULT 1,
	LINE_NO int NOT NULL DEFAULT 0,
	XJ decimal(12,2) null,
	roomid varchar(10) NULL,
	VIP_HANDSET varchar(10) NULL DEFAULT 'NO' 
 );
 CREATE INDEX SALES_BAK_SELLDATE ON SALES_BAK(SELLDATE);
 CREATE INDEX SALES_BAK_POSID ON SALES_BAK(POSID);
 CREATE INDEX SALES_BAK_RECEIPT ON SALES_BAK(RECEIPT);
 CREATE INDEX SALES_BAK_CARDID ON SALES_BAK(CARDID);";
                    break;
                // Sales line items with no surrogate key. The unique index on (ID, LINE_NO) allows
                // many numbered lines per ID but only one of each number.
                case "salesitems":
                    // SELLDATE is TIMESTAMP(3) with default CURRENT_TIMESTAMP(3), so an omitted
                    // value becomes the insert time with milliseconds. No foreign key to SALES is
                    // declared, so matching IDs across the tables depends on the inserting code.
                    // ISPLU and SELLTYPE default to 0.
                    ls_sql = @"CREATE TABLE SALESITEMS 
(
	ID int NOT NULL,
	LINE_NO int NOT NULL,
	SELLDATE TIMESTAMP(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
	CODE char(16) NULL,
	AMOUNT numeric(12,4) NULL,
	SUM_SELL numeric(10,2) NULL,
	SUM_PRICE numeric(10,2) null,
	DEPART char(10) NULL,
	DISCOUNT numeric(10,2) NULL,
	PRICE numeric(10,2) NULL,
	SELL_PRICE NUMERIC(12,2) NULL,
	AGIO numeric(8,2) NULL,
	ZG_AGIO numeric(8,2) NULL,
	DISC_NUM NUMERIC(12,2) NULL,/*用于存储满省金额*/
	TYPE char(12) NULL,
	SELLTYPE INT NOT NULL DEFAULT 0,
	ISPLU INT NOT NULL DEFAULT 0,
	TARE NUMERIC(12,4) DEFAULT 0 NULL,
	SPECFLAG varchar(20) NULL,
	QFLAG VARCHAR(10) null,
	BARCODE varchar(40) NULL,
	UNCODE VARCHAR(30) NULL,
	SELLER varchar(10) NULL,
	PAY_INFO varchar(100) NULL,
	DISC_INFO VARCHAR(100) NULL
 );
 CREATE UNIQUE INDEX PK_SALESITEMS_KEY ON SALESITEMS(ID,LINE_NO);
 CREATE INDEX SALESITEMS_ID ON SALESITEMS(ID);
 CREATE INDEX SALESITEMS_LINE_NO ON SALESITEMS(LINE_NO);
 CREATE INDEX SALESITEMS_SELLDATE ON SALESITEMS(SELLDATE);
 CREATE INDEX SALESITEMS_CODE ON SALESITEMS(CODE);";
                    break;
                // Same columns as SALESITEMS with its own index names.
                case "salesitems_bak":
                    // The same unique (ID, LINE_NO) rule applies here, so copying a sale's lines a
                    // second time is rejected at the first repeated line.
                    ls_sql = @"CREATE TABLE SALESITEMS_BAK 
(
	ID int NOT NULL,
	LINE_NO int NOT NULL,
	SELLDATE TIMESTAMP(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
	CODE char(16) NULL,
	AMOUNT numeric(12,4) NULL,
	SUM_SELL numeric(10,2) NULL,
	SUM_PRICE numeric(10,2) null,
	DEPART char(10) NULL,
	DISCOUNT numeric(10,2) NULL,
	PRICE numeric(10,2) NULL,
	SELL_PRICE NUMERIC(12,2) NULL,
	AGIO numeric(8,2) NULL,
	ZG_AGIO numeric(8,2) NULL,
	DISC_NUM NUMERIC(12,2) NULL,/*用于存储满省金额*/
	TYPE char(12) NULL,
	SELLTYPE int NOT NULL DEFAULT 0,
	ISPLU INT NOT NULL DEFAULT 0,
	TARE NUMERIC(12,4) DEFAULT 0 NULL,
	SPECFLAG varchar(20) NULL,
	QFLAG VARCHAR(10) null,
	BARCODE varchar(40) NULL,
	UNCODE VARCHAR(30) NULL,
	SELLER varchar(10) NULL,
	PAY_INFO varchar(100) NULL,
	DISC_INFO VARCHAR(100) NULL
 );
 CREATE UNIQUE INDEX PK_SALESITEMS_BAK_KEY ON SALESITEMS_BAK(ID,LINE_NO);
 CREATE INDEX SALESITEMS_BAK_ID ON SALESITEMS_BAK(ID);
 CREATE INDEX SALESITEMS_BAK_LINE_NO ON SALESITEMS_BAK(LINE_NO);
 CREATE INDEX SALESITEMS_BAK_SELLDATE ON SALESITEMS_BAK(SELLDATE);
 CREATE INDEX SALESITEMS_BAK_CODE ON SALESITEMS_BAK(CODE);";
                    break;
                // Payment rows for a sale, unique on (ID, LINE_NO) in the same way as SALESITEMS.
                case "salestender":
                    // SELLDATE defaults to the insert time with milliseconds. STATUS defaults to 0
                    // and may be NULL. CARD_FACE is VARCHAR(16) here, narrower than the 30
                    // characters used for CARD_FACE in SALES.
                    ls_sql = @"CREATE TABLE SALESTENDER
(
	ID int NOT NULL,
	LINE_NO int NOT NULL,
	SELLDATE TIMESTAMP(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
	PAYMENT char(10) NULL,
	SUM_SELL numeric(12,2) NULL,
	SUM_PRICE NUMERIC(12,2) NULL,
	DISCOUNT numeric(12,2) NULL,
	CARDTYPE char(10) NULL,
	CARDID varchar(30) NULL,
	CARD_FACE varchar(16) NULL,
	ACCEPTID VARCHAR(30) NULL,
	CARD_MONEY NUMERIC(12,2) NUll,
	ORGAN varchar(10) NULL,
    BILLID VARCHAR(40) NULL,
    STATUS INT DEFAULT 0 NULL 
);
CREATE UNIQUE INDEX PK_SALESTENDER_KEY ON SALESTENDER(ID,LINE_NO);
CREATE INDEX SALESTENDER_ID ON SALESTENDER(ID);
CREATE INDEX SALESTENDER_LINE_NO ON SALESTENDER(LINE_NO);
CREATE INDEX SALESTENDER_SELLDATE ON SALESTENDER(SELLDATE);
CREATE INDEX SALESTENDER_CARDID ON SALESTENDER(CARDID);";
                    break;
                // Same columns as SALESTENDER with its own index names. DISCOUNT is declared as
                // decimal here, which MySQL treats the same as numeric.
                case "salestender_bak":
                    // The unique (ID, LINE_NO) index repeats SALESTENDER's rule, so the same
                    // payment line cannot be stored twice.
                    ls_sql = @"CREATE TABLE SALESTENDER_BAK
(
	ID int NOT NULL,
	LINE_NO int NOT NULL,
	SELLDATE TIMESTAMP(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
	PAYMENT char(10) NULL,
	SUM_SELL numeric(12,2) NULL,
	SUM_PRICE NUMERIC(12,2) NULL,
	DISCOUNT decimal(12,2) NULL,
	CARDTYPE char(10) NULL,
	CARDID varchar(30) NULL,
	CARD_FACE varchar(16) NULL,
	ACCEPTID VARCHAR(30) NULL,
	CARD_MONEY NUMERIC(12,2) NUll,
	ORGAN varchar(10) NULL ,
    BILLID VARCHAR(40) NULL,
    STATUS INT DEFAULT 0 NULL 
);
CREATE UNIQUE INDEX PK_SALESTENDER_BAK_KEY ON SALESTENDER_BAK(ID,LINE_NO);
CREATE INDEX SALESTENDER_BAK_ID ON SALESTENDER_BAK(ID);
CREATE INDEX SALESTENDER_BAK_LINE_NO ON SALESTENDER_BAK(LINE_NO);
CREATE INDEX SALESTENDER_BAK_SELLDATE ON SALESTENDER_BAK(SELLDATE);
CREATE INDEX SALESTENDER_BAK_CARDID ON SALESTENDER_BAK(CARDID);";
                    break;
                // VIP category table keyed by a two-character TYPE.
                case "vip_type":
                    // TYPE VARCHAR(2) is the same width as vip_cards.vip_type, so a code like "A1"
                    // can be stored in both. DISC defaults to 0. This script creates no extra
                    // indexes.
                    ls_sql = @"CREATE TABLE VIP_TYPE 
(
	TYPE    VARCHAR(2)  NOT NULL PRIMARY KEY,
	NAME    VARCHAR(20) NULL,								
	NATURE  VARCHAR(20) NULL,								
	DISC    INT DEFAULT  0  NULL,								
	STYLE  VARCHAR(30) NULL,								
	MEMDAY VARCHAR(30) NULL,
	BIRTH_CONFIG varchar(30) null,								
	NOTES   VARCHAR(40) NULL,								
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);";
                    break;
                // Voucher type definitions. ND is the auto key, and a unique index on ID allows
                // one row per voucher type ID.
                case "wkq_type":
                    // ID defaults to '', so only one row can omit it before the unique index
                    // rejects the next. STARTDATE and ENDDATE are NOT NULL with no default.
                    // CARD_MONEY defaults to 0 and NATURE to its default text.
                    ls_sql = @"CREATE TABLE WKQ_TYPE 
(
	ND INT  AUTO_INCREMENT PRIMARY KEY,
	ID VARCHAR(30) NOT NULL DEFAULT '',
	NAME    VARCHAR(30) NULL,
	NATURE VARCHAR(30) NOT NULL DEFAULT '代金券',
	CARD_MONEY DECIMAL(12,2) NOT NULL DEFAULT 0,
	STARTDATE DATETIME NOT NULL,
	ENDDATE DATETIME NOT NULL,
	TYPE VARCHAR(30) NOT NULL DEFAULT '',
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX ID ON WKQ_TYPE(ID);";
                    break;
                // Voucher issue rules, unique on (CORPID, BILLID, ORGAN, CODE), with KD separately
                // unique.
                case "wkq_rule":
                    // CODE defaults to '', so a rule that applies to no single commodity still
                    // takes one key slot per bill and organ. STARTTIME and ENDTIME are VARCHAR(5).
                    // SEND_AMOU is an INT with default 0.
                    ls_sql = @"CREATE TABLE WKQ_RULE 
(
	ND INT  AUTO_INCREMENT PRIMARY KEY,
	CORPID VARCHAR(30) NOT NULL,
	BILLID  VARCHAR(20) NOT NULL,
	ORGAN VARCHAR(30) NOT NULL,
	CODE VARCHAR(30) NOT NULL DEFAULT '',
	NAME    VARCHAR(30) NULL,
	STARTDATE   DATETIME NULL,
	STARTTIME   VARCHAR(5)  NULL,
	ENDDATE DATETIME NULL,
	ENDTIME VARCHAR(5)  NULL,
	AGIO    INT DEFAULT  0  NULL,
	AMOUNT  NUMERIC(12, 4)  DEFAULT  0  NULL,
	INTEGRAL_PRE NUMERIC(12,2) DEFAULT 0 NULL,
	PRICE NUMERIC(12,2) DEFAULT 0 NULL,
	SUM_SELL    NUMERIC(12, 2)  DEFAULT  0      NULL,
	SEND_AMOU INT DEFAULT 0 NULL,
	MINAMOU_BUY NUMERIC(12, 4)  DEFAULT  0  NULL,
	MAXAMOU_BUY NUMERIC(12, 4)  DEFAULT  0  NULL,
	TYPE VARCHAR(20) DEFAULT '' NOT NULL,
	BILL_TYPE VARCHAR(20) DEFAULT '' NOT NULL,
	KD VARCHAR(40) DEFAULT '' NOT NULL UNIQUE,
	REMARK VARCHAR(100) NULL,
	MODITIME TIMESTAMP NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX PK_WKQ_RULE ON WKQ_RULE(CORPID,BILLID,ORGAN,CODE);
CREATE INDEX BILLID ON WKQ_RULE(BILLID);";
                    break;
                // Points thresholds per organ and category, keyed by (ORGAN, SORT).
                case "vip_integral_set":
                    // INTEGRAL_LINE and INTEGRAL default to 0. STATE is NOT NULL with no default,
                    // so every insert must set it. ORGAN is VARCHAR(4), matching SYS_ORGAN.CODE.
                    ls_sql = @"CREATE TABLE VIP_INTEGRAL_SET 
(
	ORGAN   VARCHAR(4)  NOT NULL,
	SORT    VARCHAR(10) NOT NULL,
	INTEGRAL_LINE   NUMERIC(12,2)   DEFAULT  0  NULL,
	INTEGRAL    NUMERIC(12,2)   DEFAULT  0  NULL,
	NOTES   VARCHAR(40) NULL,
	STATE   VARCHAR(4)  NOT NULL,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
	CONSTRAINT PK_VIP_INTEGRAL_SET PRIMARY KEY  CLUSTERED ( ORGAN,SORT )
);
CREATE INDEX ORGAN ON VIP_INTEGRAL_SET(ORGAN);
CREATE INDEX SORT ON VIP_INTEGRAL_SET(SORT);
CREATE INDEX MODITIME ON VIP_INTEGRAL_SET(MODITIME);
";
                    break;
                // VIP customer profiles keyed by ID. NAME, OPERATOR and MOBILE are required.
                case "vip_customers":
                    // The separate indexes on NAME, ID_CARD, MOBILE, HOMEPHONE, WORKPHONE, QQ and
                    // WechatNo support finding a customer by any one of them, but none is unique,
                    // so the same mobile number can appear on several IDs. MARRIED defaults to 0
                    // and remark to ''.
                    ls_sql = @"CREATE TABLE vip_customers 
(
	ID VARCHAR(20) NOT NULL PRIMARY KEY,
	NAME    VARCHAR(40) NOT NULL,
	ID_TYPE VARCHAR(10) NULL,
	ID_CARD VARCHAR(30) NULL,
	OPERATOR    VARCHAR(10) NOT NULL,
	STATE   VARCHAR(4)  NULL,
	SEX VARCHAR(2)  NULL,
	BIRTHDAY    DATETIME    NULL,
	MARRIED INT DEFAULT   0    NULL,
	MOBILE  VARCHAR(30) NOT NULL,
	HOMEPHONE   VARCHAR(20) NULL,
	WORKPHONE   VARCHAR(20) NULL,
	FAX VARCHAR(20) NULL,
	EMAIL   VARCHAR(40) NULL,
	PLATE_NO varchar(100) NULL,
	POSTCODE    VARCHAR(6)  NULL,
	PROVINCE    VARCHAR(10) NULL,
	CITY    VARCHAR(10) NULL,
	DISTRICT    VARCHAR(10) NULL,
	ADDRESS VARCHAR(60) NULL,
	JOB VARCHAR(10)  NULL,
	INCOME  VARCHAR(4)  NULL,
	MANAGER VARCHAR(10) NULL,
	RECDATE DATETIME    NULL,
	VIP_CARD    VARCHAR(20) NULL,
	ENGLISH_NAME    VARCHAR(16) NULL,
	EMPLOYER    VARCHAR(60) NULL,
	OCCUPATION  VARCHAR(20) NULL,
	AGENTS_NAME VARCHAR(16) NULL,
	HOBBY   VARCHAR(60) NULL,
	QUALIFICATION   VARCHAR(4)  NULL,
	QQ  VARCHAR(20) NULL,
	WechatNo VARCHAR(40) NULL,
	OpenID varchar(40) NULL,
	ORGAN   VARCHAR(10) NULL,
	DEPART  VARCHAR(16) NULL,
	remark VARCHAR(200) NOT NULL DEFAULT '',
	moditime TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX NAME ON vip_customers(NAME);
CREATE INDEX ID_CARD ON vip_customers(ID_CARD);
CREATE INDEX MOBILE ON vip_customers(MOBILE);
CREATE INDEX HOMEPHONE ON vip_customers(HOMEPHONE);
CREATE INDEX WORKPHONE ON vip_customers(WORKPHONE);
CREATE INDEX QQ ON vip_customers(QQ);
CREATE INDEX WechatNO on vip_customers(WechatNO);";
                    break;
                // VIP cards, with ND as the auto key. CARD_ID and CARD_FACE are each declared
                // UNIQUE, so neither value can be shared by two cards.
                case "vip_cards":
                    // customer_id is NOT NULL and indexed, tying a card to a vip_customers ID
                    // without a declared foreign key. INTEGRAL_STATE defaults to 'Y' and
                    // CARD_MONEY to 0. VALITIME is a TIMESTAMP with no default or update rule. ND
                    // comes last in the column list.
                    ls_sql = @"CREATE TABLE vip_cards
(
	BOOK_ID VARCHAR(32) NOT NULL,				
	CARD_ID VARCHAR(30) NOT NULL UNIQUE,						
	CARD_FACE VARCHAR(30) NOT NULL UNIQUE,						
	customer_id VARCHAR(20) NOT NULL,		
	card_type VARCHAR(10) NOT NULL,	
	AGENT_TYPE VARCHAR(20) NOT NULL,							
	vip_type VARCHAR(2) NULL,		
	PASSWORD VARCHAR(32) NULL,
	STARTDATE DATETIME NULL,	
	ENDDATE DATETIME NULL,	
	STOPDATE DATETIME NULL,
	OPERATOR VARCHAR(10) NULL,	
	STATE VARCHAR(10) NOT NULL DEFAULT '正常',
	RECDATE DATETIME NULL,
	INTEGRAL_STATE VARCHAR(1) NOT NULL DEFAULT 'Y',	
	INTEGRAL DECIMAL(12,2) NULL,
	INTEGRAL_ALL DECIMAL(12, 2) NULL,
	CARD_MONEY DECIMAL(12,2) DEFAULT 0 NOT NULL,
	ORGAN VARCHAR(20) NOT NULL,
	REMARK VARCHAR(50) NULL,
	VALITIME TIMESTAMP NULL,
	LRC varchar(10) null,
	AUTHCODE VARCHAR(20) NULL,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
	ND INT NOT NULL AUTO_INCREMENT PRIMARY KEY
);
CREATE INDEX BOOK_ID ON vip_cards(book_id);
CREATE INDEX CUSTOMER_ID ON VIP_CARDS(customer_id);
CREATE INDEX MODITIME ON vip_cards(moditime);
";
                    break;
                // Balances held per book and nature. The unique index on (book_id, NATURE,
                // ACCEPTID) allows one row per nature and ACCEPTID for each book.
                case "vip_bags":
                    // ACCEPTID defaults to '', so a book can hold one row per NATURE with no
                    // ACCEPTID. CARD_MONEY defaults to 0. This script's final statement has no
                    // closing semicolon, and everything before it is still separated by
                    // semicolons.
                    ls_sql = @"CREATE TABLE vip_bags
(
	book_id VARCHAR(32) NOT NULL, 
	NATURE VARCHAR(10) NOT NULL,
	NATURE_NAME VARCHAR(20) NOT NULL,
	UNIT VARCHAR(4) DEFAULT '' NOT NULL,
	state VARCHAR(10) NOT NULL DEFAULT '正常',
	CARD_MONEY NUMERIC(12,2) NOT NULL DEFAULT 0,
	ACCEPTID VARCHAR(30) NOT NULL DEFAULT '',
	STARTDATE DATETIME NULL,
	LOSEDATE DATETIME NULL,
	ORGAN VARCHAR(16) NULL,
	CRYPT VARCHAR(255) NULL,
	remark VARCHAR(80) NULL,
	nd INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	moditime TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX UQ_vip_bags ON vip_bags(book_id,NATURE,ACCEPTID);
CREATE INDEX BOOK_ID ON VIP_BAGS(BOOK_ID)";
                    break;
                // History form of vip_bags with ID, CARD_ID and CARD_FACE added.
                case "vip_bags_his":
                    // ID joins the unique key (ID, book_id, NATURE, ACCEPTID), so the same balance
                    // row can be recorded once under each ID. ID is NOT NULL with no default and
                    // must be supplied.
                    ls_sql = @"CREATE TABLE vip_bags_his
(
	ID int NOT NULL,
	BOOK_ID VARCHAR(32) NOT NULL,
	CARD_ID VARCHAR(30) NOT NULL,
	CARD_FACE VARCHAR(30) NOT NULL,
	NATURE VARCHAR(10) NOT NULL,
	NATURE_NAME VARCHAR(20) NOT NULL,
	UNIT VARCHAR(4) DEFAULT '' NOT NULL,
	state VARCHAR(10) NOT NULL DEFAULT '正常',
	CARD_MONEY NUMERIC(12,2) NOT NULL DEFAULT 0,
	ACCEPTID VARCHAR(30) NOT NULL DEFAULT '',
	STARTDATE DATETIME NULL,
	LOSEDATE DATETIME NULL,
	ORGAN VARCHAR(16) NULL,
	CRYPT VARCHAR(255) NULL,
	remark VARCHAR(80) NULL,
	nd INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	moditime TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX UQ_vip_bags_his ON vip_bags_his(ID,book_id,NATURE,ACCEPTID);
CREATE INDEX ID ON vip_bags_his(ID);
CREATE INDEX BOOK_ID ON vip_bags_his(BOOK_ID);
CREATE INDEX CARD_ID ON VIP_BAGS_HIS(CARD_ID);
CREATE INDEX CARD_FACE ON VIP_BAGS_HIS(CARD_FACE);
";
                    break;
                // Card activation records with ND as the auto key.
                case "vip_active":
                    // ACTIVE_DATE keeps milliseconds. STATU defaults to 0 and is indexed so
                    // pending activations can be selected by status. No column is unique apart
                    // from ND, so a card can be recorded more than once.
                    ls_sql = @"CREATE TABLE VIP_ACTIVE
(
	BOOK_ID VARCHAR(32) NOT NULL,
	CARD_ID VARCHAR(32) NOT NULL,
	CARD_FACE VARCHAR(32) NOT NULL,
	ACTIVE_DATE DATETIME(3) NULL,
	POSID VARCHAR(30) NULL,
	RECEID VARCHAR(30) NULL,
	STATU INT DEFAULT 0 NOT NULL,
	ND INT NOT NULL AUTO_INCREMENT PRIMARY KEY
);
CREATE INDEX BOOK_ID ON VIP_ACTIVE(BOOK_ID);
CREATE INDEX CARD_ID ON VIP_ACTIVE(CARD_ID);
CREATE INDEX CARD_FACE ON VIP_ACTIVE(CARD_FACE);
CREATE INDEX POSID ON VIP_ACTIVE(POSID);
CREATE INDEX STATU ON VIP_ACTIVE(STATU);";
                    break;
                // SYS_LOCK has a single nullable RECDATE column and no key or index, so nothing
                // limits how many rows it holds.
                case "sys_lock":
                    ls_sql = @"CREATE TABLE SYS_LOCK(RECDATE DATETIME NULL);";
                    break;
                // Order or payment records unique on BILLID, with ND as the auto key.
                case "vip_orders":
                    // BUSDATE is a TIMESTAMP defaulting to the insert time, but unlike MODITIME it
                    // is not refreshed on update. STATE defaults to 1, while STATUS and ISUPLOAD
                    // default to 0. PARM and MONEY_INFO are TEXT and PRORESULT is LONGTEXT.
                    ls_sql = @"create table VIP_ORDERS
(
	ND INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    PAYTYPE VARCHAR(20) NOT NULL,
	BUSDATE TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP,
	BILLID VARCHAR(30) NOT NULL UNIQUE,
	ORGAN VARCHAR(20) DEFAULT '' NOT NULL,
	DEPART VARCHAR(20) DEFAULT '' NOT NULL,
	POSID VARCHAR(20) NULL,
	RECEID VARCHAR(20) NULL,
	RECEIPT VARCHAR(20) NULL,
	DEBITTYPE VARCHAR(20) NULL,
	PAYMENT VARCHAR(20) NULL,
	CARD_ID VARCHAR(32) NOT NULL,
	CARD_FACE VARCHAR(32) NOT NULL,
	PARM TEXT NULL,
	SUM_PAY NUMERIC(12,2) DEFAULT 0 NOT NULL,
	STATE INT DEFAULT 1 NOT NULL,
	RESUME VARCHAR(20) NULL,
	STATUS INT DEFAULT 0 NOT NULL,	
	ISUPLOAD INT DEFAULT 0 NOT NULL,
	PROCTIME DATETIME NULL,
	PRORESULT LONGTEXT NULL,
	MONEY_INFO TEXT NULL,
	REMARK VARCHAR(50) NULL,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX BUSDATE ON VIP_ORDERS(BUSDATE);
CREATE INDEX DEPART ON VIP_ORDERS(DEPART);
CREATE INDEX RECEIPT ON VIP_ORDERS(RECEIPT);
CREATE INDEX PROCTIME ON VIP_ORDERS(PROCTIME);
CREATE INDEX MODITIME ON VIP_ORDERS(MODITIME);";
                    break;
                // Top-up or supply voucher headers with ID VARCHAR(16) as the primary key.
                case "supply_fath":
                    // OPERATOR and BILL_TYPE are NOT NULL with no default. MONEY_TYPE defaults to
                    // '00', and MONEY and MONEY_PRE default to 0. REMARK can hold up to 240
                    // characters.
                    ls_sql = @"CREATE TABLE SUPPLY_FATH
(
	ID  VARCHAR(16) NOT NULL PRIMARY KEY,
	BUSDATE DATETIME    NOT NULL,
	ORGAN   VARCHAR(10) NULL,
	CLIENT VARCHAR(40) NULL,
	MONEY_TYPE VARCHAR(10) DEFAULT '00' NOT NULL,
	MONEY   NUMERIC(12,2)  DEFAULT 0 NOT  NULL,
	MONEY_PRE NUMERIC(12,2) DEFAULT 0 NOT NULL,
	PAYMENT VARCHAR(20) NULL,
	OPERATOR    VARCHAR(20) NOT NULL,
	VERIFIER    VARCHAR(20) NULL,
	TREASURER VARCHAR(20) NULL,
	RECDATE DATETIME NULL,
	VER_DATE    DATETIME    NULL,
	TRE_DATE DATETIME NULL,
	ORGAN_CODE VARCHAR(20) NULL,
	REMARK  VARCHAR(240)   NULL,
	ORDERID VARCHAR(30) NULL,
	BILL_TYPE VARCHAR(20) NOT NULL,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX BUSDATE ON SUPPLY_FATH(BUSDATE);
CREATE INDEX ORGAN ON SUPPLY_FATH(ORGAN);
CREATE INDEX ORGAN_CODE ON SUPPLY_FATH(ORGAN_CODE);
CREATE INDEX RECDATE ON SUPPLY_FATH(RECDATE);
CREATE INDEX BILL_TYPE ON SUPPLY_FATH(BILL_TYPE);
CREATE INDEX ORDERID ON SUPPLY_FATH(ORDERID);";
                    break;
                // Detail rows for a supply header. The unique index on (ID, CARD_ID, ACCEPTID)
                // allows one row per card and ACCEPTID under each header ID, and KD is unique as
                // well.
                case "supply_chi":
                    // TICK is NOT NULL with no default, so every insert must supply it, whereas
                    // GETFREE_INFO defaults TICK to 0. KD is VARCHAR(36), unique with default ''.
                    // The INTEGRAL columns and TICK_PRE default to 0.
                    ls_sql = @"CREATE TABLE SUPPLY_CHI
(
	ID  VARCHAR(16) NOT NULL,
	BOOK_ID VARCHAR(32) NOT NULL DEFAULT '',
	CARD_ID  VARCHAR(32) NOT NULL,
	CARD_FACE   VARCHAR(20) NOT NULL,
	ACCEPTID VARCHAR(30) NOT NULL DEFAULT '',
	AMOUNT NUMERIC(12,4) DEFAULT 0 NOT NULL,
	MONEY   NUMERIC(12,2)   NULL,
	MONEY_PRE  NUMERIC(12,2)   NULL,
	MONEY_OLD NUMERIC(12,2) NULL,
	MONEY_PREOLD NUMERIC(12,2) NULL,
	REGULAR VARCHAR(20) NULL,
	NATURE VARCHAR(30) NULL,
	INTEGRAL_BL NUMERIC(12,2) DEFAULT 0 NOT NULL,
	INTEGRAL NUMERIC(12,2) DEFAULT 0 NOT NULL,
	INTEGRAL_ALL NUMERIC(12,2) DEFAULT 0 NOT NULL,
	TICK_PRE NUMERIC(12,2) default 0 not null,
	STARTDATE DATETIME NULL,
	ENDDATE DATETIME NULL,
	NAME VARCHAR(30) NULL,
	ID_CARD VARCHAR(30) NULL,
	ADDRESS VARCHAR(50) NULL,
	TYPE VARCHAR(30) NULL,
	REMARK VARCHAR(240) NULL,
	KD VARCHAR(36) NOT NULL DEFAULT '' UNIQUE,
	TICK INT NOT NULL,
	ND INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX PK_SUPPLY_CHI ON SUPPLY_CHI( ID,CARD_ID,ACCEPTID);
CREATE INDEX ID ON SUPPLY_CHI(ID);
CREATE INDEX CARD_ID ON SUPPLY_CHI(CARD_ID);
CREATE INDEX CARD_FACE ON SUPPLY_CHI(CARD_FACE);";
                    break;
                // Web order headers with an auto-incremented ID. The inline comments use MySQL's
                // double-dash form, which needs a space after the dashes.
                case "weborder_fath":
                    // webid defaults to 0 and the status columns to 0. freight defaults to 0 with
                    // two decimals. jsstr is TEXT. MODITIME changes on every update, so it marks
                    // the last change to an order rather than its creation.
                    ls_sql = @"create table WebOrder_Fath
(
	ID INT AUTO_INCREMENT PRIMARY KEY ,
	webid int not null default 0,		-- 单号
	orderid varchar(30) null,				-- 订单号
	busdate datetime null,					-- 预约送货日期
	order_status int default 0,				-- 订单状态(接单,废单,送货,完成)
	shipping_status int default 0,			-- 发货状态
	pay_status	int default 0,				-- 是否支付
	payment varchar(20) null,				-- 支付方式
	sendmode int default 0,					-- 配送方式
	sendtitle varchar(50) null,				-- 配送方式说明
	userid varchar(30) null,				-- 会员ID
	client varchar(30) null,				-- 收件人名称
	tel varchar(30) null,					-- 电话
	mobile varchar(30) null,				-- 手机
	address varchar(200) null,				-- 地址
	sendtime datetime null,					-- 送货时间
	sendnote varchar(100) null,				-- 送货备注(如下午6点后送货)
	freight numeric(12,2) default 0 null,	-- 送货费
	posid varchar(20) null,
	receid varchar(20) null,
	operator varchar(20) null,
	verifier varchar(20) null,
	treasurer varchar(20) null,
	manager varchar(30) null,
	sender varchar(20) null,				-- 送货人
	sendmobile varchar(20) null,				-- 送货人联系方式
	arrdate datetime null,					-- 预计到达时间
	recdate datetime null,					-- 下单日期
	ver_date datetime null,					-- 到货时间
	tre_date datetime null,					-- 
	jsstr text null,				-- js字符串
	remark varchar(100) null,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
create index webid on weborder_fath(webid);
create index orderid on weborder_fath(orderid);
create index busdate on weborder_fath(busdate);
create index moditime on weborder_fath(moditime);";
                    break;
                // Web order lines with no primary key. ID is only indexed, so the same line can be
                // inserted twice.
                case "weborder_chi":
                    // SELLTYPE is a smallint and SPECFLAG CHAR(4) here, narrower than their
                    // SALESITEMS counterparts, which use INT and VARCHAR(20).
                    ls_sql = @"create table WebOrder_CHI
(
	ID int NOT NULL,
	SELLDATE datetime(3) NULL,
	CODE char(16) NULL,
	NAME VARCHAR(50) NULL,
	AMOUNT numeric(12,4) NULL,
	SUM_SELL numeric(10,2) NULL,
	SUM_PRICE numeric(10,2) null,
	DEPART char(10) NULL,
	DISCOUNT numeric(10,2) NULL,
	PRICE numeric(10,2) NULL,
	AGIO numeric(5,2) NULL,
	ZG_AGIO numeric(8,2) NULL,
	SELLTYPE smallint NULL,
	SPECFLAG char(4) NULL,
	BARCODE varchar(40) NULL,
	UNCODE VARCHAR(30) NULL,
	SELLER varchar(10) NULL,
	PAY_INFO varchar(100) NULL
 );
 CREATE INDEX WebOrder_CHI_ID ON WebOrder_CHI(ID);
 CREATE INDEX WebOrder_CHI_CODE ON WebOrder_CHI(CODE);
 CREATE INDEX WebOrder_CHI_BARCODE ON WebOrder_CHI(BARCODE);";
                    break;
                // Processing log with one row per ID, since ID is the primary key.
                case "weborder_proclog":
                    // RECDATE is set on insert and refreshed whenever STATUS changes, so it holds
                    // the time of the last status change. STATUS defaults to 0.
                    ls_sql = @"create table WebOrder_Proclog
(
	ID int NOT NULL PRIMARY KEY,
	STATUS INT NOT NULL DEFAULT 0,
	RECDATE TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);";
                    break;
                // System parameters unique on (CORPID, CODE). There is no MODITIME column.
                case "system_config":
                    // STATE defaults to its default text. STATUS, AUTOMATISM_LEN and the table and
                    // column name fields are nullable with no defaults.
                    ls_sql = @"CREATE TABLE SYSTEM_CONFIG		
(
	ND INT AUTO_INCREMENT PRIMARY KEY,
	CORPID VARCHAR(16) NOT NULL,
	CODE    VARCHAR(20) NOT NULL,
	STATUS  INT NULL,
	MESSAGE VARCHAR(100) NULL,
	AUTOMATISM_LEN  INT NULL,
	TABLE_NAME  VARCHAR(30) NULL,
	TABLE_COLUMN    VARCHAR(30) NULL,
	TITLE   VARCHAR(20) NULL,
	STATE VARCHAR(10) NOT NULL DEFAULT '正常',
	TYPE    VARCHAR(10) NULL
);
CREATE UNIQUE INDEX PK_SYSTEM_CONFIG ON SYSTEM_CONFIG(CORPID,CODE);";
                    break;
                // Backup job records with ND as the auto key.
                case "sys_backup":
                    // APPNAME defaults to a fixed name. MODITIME defaults to the insert time but
                    // has no ON UPDATE clause here, so later updates leave it unchanged.
                    // WORKSTATION, PATH, DBMS, SERVERNAME and ORGAN are required.
                    ls_sql = @"CREATE TABLE SYS_BACKUP		
(
	ND INT AUTO_INCREMENT PRIMARY KEY,
	BUSDATE timestamp NULL DEFAULT CURRENT_TIMESTAMP,
	CORPID VARCHAR(16) NOT NULL,
	ORGAN VARCHAR(10) NOT NULL,
	APPNAME VARCHAR(30) NOT NULL DEFAULT 'Tiger',
	WORKSTATION VARCHAR(50) NOT NULL,
	PATH VARCHAR(200) NOT NULL,
	DBMS VARCHAR(10) NOT NULL,
	SERVERNAME VARCHAR(30) NOT NULL,
	LogID varchar(30) null,
	LogPass varchar(50) null,
	ConnectionString varchar(200),
	REMARK VARCHAR(200) NULL,
	MODITIME timestamp not null default CURRENT_TIMESTAMP not null
);
CREATE INDEX BUSDATE ON SYS_BACKUP(BUSDATE);
CREATE INDEX CORPID ON SYS_BACKUP(CORPID);
CREATE INDEX ORGAN ON SYS_BACKUP(ORGAN);
CREATE INDEX APPNAME ON SYS_BACKUP(APPNAME);
CREATE INDEX MODITIME ON SYS_BACKUP(MODITIME);";
                    break;
                // Credential rows per integration TYPE. The unique index on (CORPID, ORGAN, TYPE)
                // allows one row per type for each company and organ pair.
                case "sys_token":
                    // PartnerID, SecretKey and LRC are NOT NULL with default '', so a row can be
                    // created before its values are known. The key columns are TEXT and Parm is
                    // LONGTEXT. STATE defaults to its default text.
                    ls_sql = @"CREATE TABLE SYS_TOKEN		
(
	ND INT AUTO_INCREMENT PRIMARY KEY,
	CORPID VARCHAR(16) NOT NULL,
	ORGAN VARCHAR(10) NOT NULL,
	TYPE VARCHAR(30) NOT NULL,
	PartnerID VARCHAR(50) NOT NULL DEFAULT '',
	SecretKey VARCHAR(50) NOT NULL DEFAULT '',
	AppID VARCHAR(50) NULL DEFAULT NULL,
	AgentID VARCHAR(50) NULL DEFAULT NULL,
	OpenID VARCHAR(50) NULL DEFAULT NULL,
	LogID VARCHAR(50) NULL DEFAULT NULL,
	LogPass VARCHAR(50) NULL DEFAULT NULL,
	PRIVATE_KEY TEXT NULL,
	PUBLIC_KEY TEXT NULL,
	Parm LONGTEXT NULL,
	STATE VARCHAR(10) NOT NULL DEFAULT '正常',
	LRC VARCHAR(50) NOT NULL DEFAULT '',
	REMARK VARCHAR(200) NULL DEFAULT NULL,
	MODITIME TIMESTAMP NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX PK_SYS_TOKEN ON SYS_TOKEN(CORPID,ORGAN,TYPE);
CREATE INDEX CORPID ON SYS_TOKEN(CORPID);
CREATE INDEX ORGAN ON SYS_TOKEN(ORGAN);
CREATE INDEX TYPE ON SYS_TOKEN(TYPE);";
                    break;
                // Terminal log rows. ID is declared UNIQUE, and the unique index on (CORPID,
                // ORGAN, POSID) also limits each terminal to one row.
                case "sys_logs":
                    // CORPID, ORGAN and POSID default to '', so a first row that omits all three
                    // takes the key ('', '', ''), and any later such row is rejected. RESULT is
                    // TEXT. MODITIME is set on insert only.
                    ls_sql = @"CREATE TABLE SYS_LOGS		
(
	ND INT AUTO_INCREMENT PRIMARY KEY,
	CORPID VARCHAR(30) NOT NULL DEFAULT '',
	ORGAN VARCHAR(30) NOT NULL DEFAULT '',
	POSID VARCHAR(30) NOT NULL DEFAULT '',
	OS VARCHAR(250) NOT NULL DEFAULT '',
	ID VARCHAR(40) NOT NULL UNIQUE,
	RESULT TEXT NULL,
	MODITIME timestamp not null default CURRENT_TIMESTAMP not null
);
CREATE INDEX CORPID ON SYS_LOGS(CORPID);
CREATE INDEX ORGAN ON SYS_LOGS(ORGAN);
CREATE INDEX POSID ON SYS_LOGS(POSID);
CREATE UNIQUE INDEX PK_SYS_LOGS ON SYS_LOGS(CORPID,ORGAN,POSID);
";
                    break;
                // Movement log rows per table name, type, department and code, with ND as the auto
                // key.
                case "xxywl":
                    // BUSDATE carries ON UPDATE CURRENT_TIMESTAMP, so changing any column of a row
                    // also overwrites its BUSDATE with the update time. AMOUNT defaults to 0 with
                    // four decimals.
                    ls_sql = @"create table XXYWL (
    BUSDATE TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
    TYPE varchar(20) not null,
    TBNAME  varchar(50) not null,
    DEPART  varchar(20) null,
    CODE    varchar(20) null,
    AMOUNT  numeric(12, 4)  DEFAULT  0  null,
    ND INT AUTO_INCREMENT PRIMARY KEY
);
CREATE INDEX BUSDATE ON XXYWL(BUSDATE);
CREATE INDEX TYPE ON XXYWL(TYPE);
CREATE INDEX TBNAME ON XXYWL(TBNAME);
CREATE INDEX DEPART ON XXYWL(DEPART);
CREATE INDEX CODE ON XXYWL(CODE);";
                    break;
                // Operator action log with ND as the auto key and no further indexes.
                case "operator_log":
                    // OPRTIME and MODITIME are TIMESTAMP(3) with millisecond defaults, and
                    // MODITIME also refreshes at millisecond precision on update. POSID is
                    // required, while ID and LINE_NO default to 0. OPRINFO can hold up to 2000
                    // characters.
                    ls_sql = @"create table OPERATOR_LOG 
(
	ND INT AUTO_INCREMENT PRIMARY KEY,
	CORPID VARCHAR(30) NULL,
	ID INT NOT NULL DEFAULT 0,
	LINE_NO INT NOT NULL DEFAULT 0,
	OPRTIME TIMESTAMP(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
	POSID VARCHAR(30) NOT NULL,
	OPRCODE varchar(20) null,
	OPRNAME varchar(30) null,
	TXTINFO VARCHAR(30) NULL,
	CMD VARCHAR(30) NULL,
	CMDNAME VARCHAR(200) NULL,
	OPRINFO varchar(2000)    null,
	MODITIME TIMESTAMP(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3) ON UPDATE CURRENT_TIMESTAMP(3)
);";
                    break;
                // VIP promotion rows tied to a specific CARD_ID and CARD_FACE, identified by the
                // unique KD.
                case "vip_hmcx":
                    // BUSDATE defaults to the insert time and is not refreshed on update, unlike
                    // MODITIME. CARD_ID and CARD_FACE default to '', so rows can apply without a
                    // card. STATU defaults to 0 and SUM_SELL to 0.
                    ls_sql = @"CREATE TABLE VIP_HMCX
(
	ND  INT AUTO_INCREMENT PRIMARY KEY,
	BUSDATE TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP,
	CORPID VARCHAR(30) NOT NULL,
	BILLID  VARCHAR(20) NOT NULL,
	VIP_TYPE    VARCHAR(30)  DEFAULT  '' NOT NULL,
	DEPART  VARCHAR(20) DEFAULT  ''  NOT NULL,
	CODE    VARCHAR(16) NOT NULL,
	SPEC_PRICE  NUMERIC(12, 2)  DEFAULT  0  NULL,
	AGIO    INT DEFAULT 0 NULL,
	STARTDATE   DATETIME NULL,
	STARTTIME   VARCHAR(5)  NULL,
	ENDDATE DATETIME NULL,
	ENDTIME VARCHAR(5)  NULL,
	MINAMOU_BUY NUMERIC(12, 4)  DEFAULT  0  NULL,
	MAXAMOU_BUY NUMERIC(12, 4)  DEFAULT  0  NULL,
	CARD_ID VARCHAR(30) DEFAULT '' NOT NULL,
	CARD_FACE VARCHAR(20) DEFAULT '' NOT NULL,
	AMOUNT  NUMERIC(12, 4)  DEFAULT  0  NULL,
	SUM_SELL NUMERIC(12,2) DEFAULT 0 NOT NULL,
	TYPE VARCHAR(20) DEFAULT '' NOT NULL,
	BILL_TYPE VARCHAR(20) DEFAULT '' NOT NULL,
	KD VARCHAR(50) DEFAULT '' NOT NULL UNIQUE,
	REMARK VARCHAR(30) NULL,
	STATU INT DEFAULT 0 NOT NULL,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX BUSDATE ON VIP_HMCX(BUSDATE);
CREATE INDEX CORPID ON VIP_HMCX(CORPID);
CREATE INDEX BILLID ON VIP_HMCX(BILLID);
CREATE INDEX VIP_TYPE ON VIP_HMCX(VIP_TYPE);
CREATE INDEX DEPART ON VIP_HMCX(DEPART);
CREATE INDEX CODE ON VIP_HMCX(CODE);
CREATE INDEX STARTDATE ON VIP_HMCX(STARTDATE);
CREATE INDEX ENDDATE ON VIP_HMCX(ENDDATE);
CREATE INDEX CARD_ID ON VIP_HMCX(CARD_ID);
CREATE INDEX CARD_FACE ON VIP_HMCX(CARD_FACE);
CREATE INDEX TYPE ON VIP_HMCX(TYPE);
CREATE INDEX BILL_TYPE ON VIP_HMCX(BILL_TYPE);
CREATE INDEX MODITIME ON VIP_HMCX(MODITIME);";
                    break;
            }
            // Returns the chosen script exactly as written in the case, or the empty string set at
            // the start. The text is not trimmed or split, so some scripts end with a newline
            // after their last statement.
            return ls_sql;
        }
    }

}
