-- Server database db100001 for the HQ stand-in (company 100001): the data the till reads through
-- the server (picker mode logs in, reads its modules and the weighing codes there; member cards
-- are paid from there).
-- Tables take the till's own DDL (ExData_Function.TBCreateSQL, as made in maxpos by the first
-- start); sys_module and code_sys have none in the code and are made here with the columns
-- the code reads. Rows are copied from the seed in maxpos.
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

REPLACE INTO sys_organ SELECT * FROM maxpos.sys_organ;
REPLACE INTO sys_depart SELECT * FROM maxpos.sys_depart;
REPLACE INTO poslist SELECT * FROM maxpos.poslist;
REPLACE INTO posetup SELECT * FROM maxpos.posetup;
REPLACE INTO pos_config SELECT * FROM maxpos.pos_config;
REPLACE INTO code_list SELECT * FROM maxpos.code_list;
REPLACE INTO receiver SELECT * FROM maxpos.receiver;
REPLACE INTO receiver_pur SELECT * FROM maxpos.receiver_pur;
REPLACE INTO commodity SELECT * FROM maxpos.commodity;
REPLACE INTO comm_barcode SELECT * FROM maxpos.comm_barcode;
REPLACE INTO sh_tld SELECT * FROM maxpos.sh_tld;
REPLACE INTO shop_stock SELECT * FROM maxpos.shop_stock;
REPLACE INTO vip_type SELECT * FROM maxpos.vip_type;
REPLACE INTO vip_customers SELECT * FROM maxpos.vip_customers;
REPLACE INTO vip_cards SELECT * FROM maxpos.vip_cards;
REPLACE INTO vip_bags SELECT * FROM maxpos.vip_bags;

REPLACE INTO sys_module (APPNAME, APP_CODE, SUBAPP_ID, MODULE, NAME, TYPE, APPLICATION, STATE) VALUES
('Elephant', '01', '01', 'w_bill_accept', '商品验收', 'WINDOW', 'w_bill_accept', '正常');

REPLACE INTO code_sys (CLASS, CODE, NAME, STATE) VALUES
('JZ', '大华ACS', '大华ACS电子秤', '正常');
