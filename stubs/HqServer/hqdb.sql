-- Server database db100001 for the HQ stand-in (company 100001): the data the till reads through
-- the server (picker mode logs in, reads its modules and the weighing codes there; member cards
-- are paid and topped up there), the tills' uploads (sales journal, points, card accounts, top-up
-- bills) and the picker's bills (商品验收单: datachange_fath/chi, posted by up_exchange_process).
-- Tables take the till's own DDL (ExData_Function.TBCreateSQL, as made in maxpos by the first
-- start); the tables the till has not (sys_module, code_sys, provider, provider_price,
-- billdata_*, sell_*) are made here with the columns the code reads. Rows are copied from the
-- seed in maxpos.
--   mariadb -uroot < stubs/HqServer/hqdb.sql        (after the till has made and seeded maxpos)
CREATE DATABASE IF NOT EXISTS db100001;
USE db100001;

CREATE TABLE IF NOT EXISTS sys_organ LIKE maxpos.sys_organ;
CREATE TABLE IF NOT EXISTS sys_depart LIKE maxpos.sys_depart;
CREATE TABLE IF NOT EXISTS poslist LIKE maxpos.poslist;
CREATE TABLE IF NOT EXISTS posetup LIKE maxpos.posetup;
CREATE TABLE IF NOT EXISTS pos_config LIKE maxpos.pos_config;
CREATE TABLE IF NOT EXISTS system_config LIKE maxpos.system_config;
CREATE TABLE IF NOT EXISTS code_list LIKE maxpos.code_list;
CREATE TABLE IF NOT EXISTS keymap LIKE maxpos.keymap;
CREATE TABLE IF NOT EXISTS receiver LIKE maxpos.receiver;
CREATE TABLE IF NOT EXISTS receiver_pur LIKE maxpos.receiver_pur;
CREATE TABLE IF NOT EXISTS pop_info LIKE maxpos.pop_info;
CREATE TABLE IF NOT EXISTS commodity LIKE maxpos.commodity;
CREATE TABLE IF NOT EXISTS comm_barcode LIKE maxpos.comm_barcode;
CREATE TABLE IF NOT EXISTS sh_tld LIKE maxpos.sh_tld;
CREATE TABLE IF NOT EXISTS shop_stock LIKE maxpos.shop_stock;
CREATE TABLE IF NOT EXISTS sales LIKE maxpos.sales;
CREATE TABLE IF NOT EXISTS salesitems LIKE maxpos.salesitems;
CREATE TABLE IF NOT EXISTS salestender LIKE maxpos.salestender;
CREATE TABLE IF NOT EXISTS sell_waste_day LIKE maxpos.sell_waste_day;
CREATE TABLE IF NOT EXISTS vip_type LIKE maxpos.vip_type;
CREATE TABLE IF NOT EXISTS vip_customers LIKE maxpos.vip_customers;
CREATE TABLE IF NOT EXISTS vip_cards LIKE maxpos.vip_cards;
CREATE TABLE IF NOT EXISTS vip_bags LIKE maxpos.vip_bags;
CREATE TABLE IF NOT EXISTS vip_orders LIKE maxpos.vip_orders;
CREATE TABLE IF NOT EXISTS operator_log LIKE maxpos.operator_log;
CREATE TABLE IF NOT EXISTS account_integral LIKE maxpos.account_integral;
CREATE TABLE IF NOT EXISTS account_integral_comm LIKE maxpos.account_integral_comm;
CREATE TABLE IF NOT EXISTS account_card LIKE maxpos.account_card;
CREATE TABLE IF NOT EXISTS account_wkq LIKE maxpos.account_wkq;
CREATE TABLE IF NOT EXISTS account_coup LIKE maxpos.account_coup;
CREATE TABLE IF NOT EXISTS supply_fath LIKE maxpos.supply_fath;
CREATE TABLE IF NOT EXISTS supply_chi LIKE maxpos.supply_chi;
CREATE TABLE IF NOT EXISTS vip_active LIKE maxpos.vip_active;
CREATE TABLE IF NOT EXISTS vip_hmcx LIKE maxpos.vip_hmcx;
CREATE TABLE IF NOT EXISTS batch_client LIKE maxpos.batch_client;
CREATE TABLE IF NOT EXISTS datachange_fath LIKE maxpos.datachange_fath;
CREATE TABLE IF NOT EXISTS datachange_chi LIKE maxpos.datachange_chi;
-- The server's item file has the columns the picker lists (w_basic_bill, w_bill_pfd).
ALTER TABLE commodity ADD COLUMN IF NOT EXISTS MAIN_BARCODE VARCHAR(20) NULL,
  ADD COLUMN IF NOT EXISTS PRODUCER VARCHAR(60) NULL, ADD COLUMN IF NOT EXISTS GRADE VARCHAR(10) NULL;

-- 模块: one row per tile of the sorting program (type WINDOW opens SSPOS.<application>).
CREATE TABLE IF NOT EXISTS sys_module (
  APPNAME VARCHAR(30) NOT NULL,
  APP_CODE VARCHAR(20) NOT NULL DEFAULT '',
  SUBAPP_ID VARCHAR(20) NOT NULL DEFAULT '',
  MODULE VARCHAR(30) NOT NULL,
  NAME VARCHAR(50) NOT NULL,
  TYPE VARCHAR(20) NOT NULL DEFAULT 'WINDOW',
  APPLICATION VARCHAR(60) NOT NULL DEFAULT '',
  STATE VARCHAR(10) NOT NULL DEFAULT '正常',
  PRIMARY KEY (APPNAME, MODULE)
);

-- 系统代码 (class JZ: scale types of the sorting program's 设置).
CREATE TABLE IF NOT EXISTS code_sys (
  CLASS VARCHAR(10) NOT NULL,
  CODE VARCHAR(20) NOT NULL,
  NAME VARCHAR(50) NOT NULL,
  STATE VARCHAR(10) NOT NULL DEFAULT '正常',
  PRIMARY KEY (CLASS, CODE)
);

-- 供应商 and their purchase prices (organ '' is the price for every store).
CREATE TABLE IF NOT EXISTS provider (
  CODE VARCHAR(10) NOT NULL PRIMARY KEY,
  NAME VARCHAR(60) NOT NULL,
  SPELL VARCHAR(30) NOT NULL DEFAULT '',
  STATE VARCHAR(10) NOT NULL DEFAULT '正常'
);
CREATE TABLE IF NOT EXISTS provider_price (
  PROVIDER VARCHAR(10) NOT NULL,
  CODE VARCHAR(16) NOT NULL,
  ORGAN VARCHAR(16) NOT NULL DEFAULT '',
  COSTPRICE DECIMAL(12,4) NOT NULL DEFAULT 0,
  MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  PRIMARY KEY (PROVIDER, CODE, ORGAN)
);

-- Source bills of the picker: supplier bills (billdata_*, scanned by id) and wholesale sales
-- (sell_*); a bill leaves the choice lists once verified.
CREATE TABLE IF NOT EXISTS billdata_fath (
  ID VARCHAR(30) NOT NULL PRIMARY KEY,
  PROVIDER VARCHAR(20) NULL,
  ORGAN VARCHAR(16) NULL,
  BILL_TYPE VARCHAR(20) NOT NULL DEFAULT '',
  OPERATOR VARCHAR(30) NULL,
  RECDATE DATETIME NULL,
  VERIFIER VARCHAR(30) NULL,
  VER_DATE DATETIME NULL,
  REMARK VARCHAR(50) NULL
);
CREATE TABLE IF NOT EXISTS billdata_chi (
  ND INT AUTO_INCREMENT PRIMARY KEY,
  ID VARCHAR(30) NOT NULL,
  LINE_NO INT NOT NULL DEFAULT 0,
  CODE VARCHAR(16) NOT NULL,
  AMOUNT DECIMAL(12,4) NOT NULL DEFAULT 0,
  COSTPRICE DECIMAL(12,4) NULL,
  INDEX (ID)
);
CREATE TABLE IF NOT EXISTS sell_fath (
  ID VARCHAR(30) NOT NULL PRIMARY KEY,
  CLIENT VARCHAR(20) NULL,
  ORGAN VARCHAR(16) NULL,
  BILL_TYPE VARCHAR(20) NOT NULL DEFAULT '',
  OPERATOR VARCHAR(30) NULL,
  RECDATE DATETIME NULL,
  VERIFIER VARCHAR(30) NULL,
  VER_DATE DATETIME NULL,
  REMARK VARCHAR(50) NULL
);
CREATE TABLE IF NOT EXISTS sell_chi (
  ND INT AUTO_INCREMENT PRIMARY KEY,
  ID VARCHAR(30) NOT NULL,
  LINE_NO INT NOT NULL DEFAULT 0,
  CODE VARCHAR(16) NOT NULL,
  AMOUNT DECIMAL(12,4) NOT NULL DEFAULT 0,
  PRICE DECIMAL(12,2) NULL,
  INDEX (ID)
);

REPLACE INTO sys_organ SELECT * FROM maxpos.sys_organ;
REPLACE INTO sys_depart SELECT * FROM maxpos.sys_depart;
REPLACE INTO poslist SELECT * FROM maxpos.poslist;
REPLACE INTO posetup SELECT * FROM maxpos.posetup;
REPLACE INTO pos_config SELECT * FROM maxpos.pos_config;
REPLACE INTO code_list SELECT * FROM maxpos.code_list;
REPLACE INTO receiver SELECT * FROM maxpos.receiver;
REPLACE INTO receiver_pur SELECT * FROM maxpos.receiver_pur;
REPLACE INTO commodity SELECT *, NULL, NULL, NULL FROM maxpos.commodity;
UPDATE commodity SET MAIN_BARCODE=(SELECT MIN(BARCODE) FROM comm_barcode WHERE comm_barcode.CODE=commodity.CODE);
REPLACE INTO comm_barcode SELECT * FROM maxpos.comm_barcode;
REPLACE INTO sh_tld SELECT * FROM maxpos.sh_tld;
REPLACE INTO shop_stock SELECT * FROM maxpos.shop_stock;
REPLACE INTO vip_type SELECT * FROM maxpos.vip_type;
REPLACE INTO vip_customers SELECT * FROM maxpos.vip_customers;
REPLACE INTO vip_cards SELECT * FROM maxpos.vip_cards;
REPLACE INTO vip_bags SELECT * FROM maxpos.vip_bags;

-- 刷脸支付: the company's face-pay account (read by the till through GetServiceProperty; FaceAuth.cs checks its signs).
REPLACE INTO system_config (CORPID, CODE, TITLE, MESSAGE) VALUES
('100001', '正禾支付', '刷脸支付', '{"appid":"wx100001","SecretKey":"s3cret"}');

REPLACE INTO sys_module (APPNAME, APP_CODE, SUBAPP_ID, MODULE, NAME, TYPE, APPLICATION, STATE) VALUES
('Elephant', '01', '01', 'w_bill_accept', '商品验收', 'WINDOW', 'w_bill_accept', '正常');

REPLACE INTO provider (CODE, NAME, SPELL, STATE) VALUES
('000001', '鲜丰食品供应商', 'XFSP', '正常');
REPLACE INTO provider_price (PROVIDER, CODE, ORGAN, COSTPRICE)
SELECT PROVIDER, CODE, '', COSTPRICE FROM maxpos.commodity WHERE PROVIDER='000001';

REPLACE INTO code_sys (CLASS, CODE, NAME, STATE) VALUES
('JZ', '大华ACS', '大华ACS电子秤', '正常');

-- 提交单据 (w_bill_detailmx): posts a picker bill. The bill is verified (by the operator given, else
-- the one who made it) and its accepted amounts go into the store's stock at their purchase
-- price. A bill that is not here, already posted, or without lines is refused with a message.
DROP PROCEDURE IF EXISTS up_exchange_process;
DELIMITER $$
CREATE PROCEDURE up_exchange_process(IN p_corpid VARCHAR(20), IN p_billid VARCHAR(30), IN p_operator VARCHAR(30))
BEGIN
  DECLARE v_organ VARCHAR(16);
  DECLARE v_depart VARCHAR(16);
  DECLARE v_client VARCHAR(16);
  DECLARE v_verifier VARCHAR(30);
  DECLARE EXIT HANDLER FOR SQLEXCEPTION BEGIN ROLLBACK; RESIGNAL; END;
  START TRANSACTION;
  SELECT IFNULL(ORGAN,''), IFNULL(IMPORT,IFNULL(DEPART,'')), IFNULL(CLIENT,''), IFNULL(VERIFIER,'')
    INTO v_organ, v_depart, v_client, v_verifier
    FROM datachange_fath WHERE ID=p_billid AND (IFNULL(CORPID,'')='' OR CORPID=p_corpid) FOR UPDATE;
  IF v_organ IS NULL THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '单据不存在!';
  END IF;
  IF v_verifier<>'' THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '单据已经提交!';
  END IF;
  IF NOT EXISTS(SELECT 1 FROM datachange_chi WHERE ID=p_billid AND AMOUNT<>0) THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '单据没有分货明细!';
  END IF;
  UPDATE shop_stock s
    JOIN (SELECT CODE, SUM(AMOUNT) AS AMOUNT, SUM(AMOUNT*IFNULL(COSTPRICE,0)) AS SUM_COST
          FROM datachange_chi WHERE ID=p_billid GROUP BY CODE) d ON d.CODE=s.CODE AND s.ORGAN=v_organ
    SET s.AMOUNT=s.AMOUNT+d.AMOUNT, s.SUM_COST=s.SUM_COST+d.SUM_COST, s.ACCDATE=NOW();
  INSERT INTO shop_stock (CORPID, ORGAN, DEPART, CODE, ACCDATE, AMOUNT, SUM_COST, PROVIDER, KD)
    SELECT p_corpid, v_organ, v_depart, d.CODE, NOW(), SUM(d.AMOUNT), SUM(d.AMOUNT*IFNULL(d.COSTPRICE,0)), v_client,
           CONCAT(v_organ, ',', v_depart, ',', d.CODE)
    FROM datachange_chi d
    WHERE d.ID=p_billid AND NOT EXISTS(SELECT 1 FROM shop_stock s WHERE s.CODE=d.CODE AND s.ORGAN=v_organ)
    GROUP BY d.CODE;
  UPDATE datachange_fath SET VERIFIER=IF(IFNULL(p_operator,'')='', IFNULL(OPERATOR,''), p_operator), VER_DATE=NOW()
    WHERE ID=p_billid;
  COMMIT;
END$$
DELIMITER ;
