-- Seed data for a new maxpos database (tables from ExData_Function.TBCreateSQL).
-- Company 100001, store 0001, terminal POS01; operator 1001, password 1 (rights ,B2,).
-- The settings file must carry the same corpid and posid. Re-loading replaces the rows.

-- 公司/门店
REPLACE INTO sys_organ (CORPID, CODE, NAME, NATURE, STATE, MAIN_STORE) VALUES
('100001', '0000', '测试公司', 0, '正常', 1),
('100001', '0001', '测试门店', 1, '正常', 0);

REPLACE INTO sys_depart (CORPID, ORGAN, CODE, NAME, GRADE, STATE) VALUES
('100001', '0001', '01', '食品部', '是', '正常');

-- 收银机
REPLACE INTO poslist (CORPID, PosID, Ipaddress, MAC, GUID, Code, ServerID, Type, Statu) VALUES
('100001', 'POS01', '127.0.0.1', '00-00-00-00-00-01', 'POS01', '01', '0001', 'LINPOS', '正常');

REPLACE INTO posetup (POSID, ITEM, VALUE) VALUES
('POS01', 'server_name', '127.0.0.1'),
('POS01', 'server_port', '7296'),
('POS01', 'receiptstyle', '小票格式'),
('POS01', 'Printer_Mode', '通用打印机驱动'),
('POS01', 'Printer_Dev', 'LPT1'),
('POS01', 'price_bit_cutfs', '原始数据'),
('POS01', 'bank_dotpay', 'YES'),
('POS01', 'suspend_amou', '5'),
('POS01', 'PluCode', 'YES'),
('POS01', 'BarcodeWInput', 'YES'),
('POS01', 'UseWeigthScale', 'NO'),
('POS01', 'scale_type', ''),
('POS01', 'scale_port', 'COM1'),
('POS01', 'creditcard_type', '信用卡'),
('POS01', 'DiscBarType', 'YES'),
('POS01', 'MempriceON', 'YES');

REPLACE INTO pos_config (CORPID, ORGAN, CODE, TITLE, MESSAGE, STATE) VALUES
('100001', 'ALL', 'SpeekType', '语音类型', 'SpeechSynthesizer', '正常');

-- 收银员
REPLACE INTO receiver (CORPID, CODE, NAME, PASSWORD, PUR_ORDER, STATE) VALUES
('100001', '1001', '收银员', '1', NULL, '正常');

REPLACE INTO receiver_pur (CORPID, CODE, PUR_GRADE, REMARK) VALUES
('100001', '1001', ',B2,02,03,04,05,06,07,08,09,11,15,17,29,94,B1,E7,', '收银主管');

-- 付款方式
REPLACE INTO code_list (CORPID, CLASS, CODE, NAME, STATE) VALUES
('100001', 'OP', '01', '其它支付', '正常');

-- 按键 (keycode = Windows virtual key: F1..F12 = 112..123, Home 36, End 35)
REPLACE INTO keymap (ID, CORPID, POSID, CODE, PROGRAM, NOTES, KEYCODE, KEYTAG, TYPE, STATE) VALUES
('POS01->07', '100001', 'POS01', '07', 'ue_key_cash', '现金', 112, 'F1', '功能键', 0),
('POS01->02', '100001', 'POS01', '02', 'ue_key_total', '总计', 113, 'F2', '功能键', 0),
('POS01->29', '100001', 'POS01', '29', 'ue_key_xj', '小计', 114, 'F3', '功能键', 0),
('POS01->B1', '100001', 'POS01', 'B1', 'ue_key_quantity', '数量', 115, 'F4', '功能键', 0),
('POS01->17', '100001', 'POS01', '17', 'ue_key_correct', '更正', 116, 'F5', '功能键', 0),
('POS01->03', '100001', 'POS01', '03', 'ue_key_customerid', '会员卡', 117, 'F6', '功能键', 0),
('POS01->04', '100001', 'POS01', '04', 'ue_key_bankmis', '银行卡', 118, 'F7', '功能键', 0),
('POS01->05', '100001', 'POS01', '05', 'ue_key_suspend', '挂单', 119, 'F8', '功能键', 0),
('POS01->06', '100001', 'POS01', '06', 'ue_key_returngoods', '退货', 120, 'F9', '功能键', 0),
('POS01->08', '100001', 'POS01', '08', 'ue_key_reprint', '重打小票', 121, 'F10', '功能键', 0),
('POS01->09', '100001', 'POS01', '09', 'ue_key_clear', '清除', 122, 'F11', '功能键', 0),
('POS01->94', '100001', 'POS01', '94', 'ue_key_screenlock', '屏幕锁定', 123, 'F12', '功能键', 0),
('POS01->15', '100001', 'POS01', '15', 'ue_key_logout', '交班', 35, 'End', '功能键', 0),
('POS01->11', '100001', 'POS01', '11', 'ue_key_opendevice', '开柜', 36, 'Home', '功能键', 0);

-- 商品 (20000001 is weighed: unit kg, jjfs 0, scale PLU 1)
REPLACE INTO commodity (CORPID, CODE, DEPART, NAME, SPEC, SORT, UNIT, COSTPRICE, PRICE, MEMPRICE, SPELL, NATURE, STATE, IFSALE, JJFS, SFLAG, PROVIDER) VALUES
('100001', '10000001', '01', '矿泉水', '550ml', '01', '瓶', 1.20, 2.00, 1.80, 'KQS', '单品', '正常', 1, 1, 1, '000001'),
('100001', '10000002', '01', '方便面', '120g', '01', '袋', 3.00, 4.50, 4.00, 'FBM', '单品', '正常', 1, 1, 1, '000001'),
('100001', '10000003', '01', '纯牛奶', '250ml', '01', '盒', 2.40, 3.50, 3.20, 'CNN', '单品', '正常', 1, 1, 1, '000001'),
('100001', '10000004', '01', '全麦面包', '400g', '01', '袋', 4.50, 6.80, 6.50, 'QMMB', '单品', '正常', 1, 1, 1, '000001'),
('100001', '20000001', '01', '苹果', '散装', '01', 'kg', 8.00, 12.80, 12.00, 'PG', '单品', '正常', 1, 0, 1, '000001');

REPLACE INTO comm_barcode (CORPID, BARCODE, CODE) VALUES
('100001', '6901234500011', '10000001'),
('100001', '6901234500028', '10000002'),
('100001', '6901234500035', '10000003'),
('100001', '6901234500042', '10000004');

REPLACE INTO sh_tld (CORPID, PLU, CODE, JJFS) VALUES
('100001', 1, '20000001', 0);

REPLACE INTO shop_stock (CORPID, ORGAN, DEPART, CODE, AMOUNT, KD) VALUES
('100001', '0001', '01', '10000001', 1000, 'seed-stock-10000001'),
('100001', '0001', '01', '10000002', 1000, 'seed-stock-10000002'),
('100001', '0001', '01', '10000003', 1000, 'seed-stock-10000003'),
('100001', '0001', '01', '10000004', 1000, 'seed-stock-10000004'),
('100001', '0001', '01', '20000001', 1000, 'seed-stock-20000001');

-- 会员
REPLACE INTO vip_type (TYPE, NAME, NATURE, DISC) VALUES
('01', '普通会员', '会员卡', 0);

REPLACE INTO vip_customers (ID, NAME, OPERATOR, STATE, SEX, MOBILE, RECDATE, ORGAN) VALUES
('C0000001', '张三', '1001', '正常', '男', '13800000001', '2024-01-01 00:00:00', '0001');

REPLACE INTO vip_cards (BOOK_ID, CARD_ID, CARD_FACE, customer_id, card_type, AGENT_TYPE, vip_type, STARTDATE, ENDDATE, OPERATOR, STATE, RECDATE, INTEGRAL, INTEGRAL_ALL, CARD_MONEY, ORGAN) VALUES
('B0000001', '8800000000000001', '80000001', 'C0000001', '储值卡', 'POS', '01', '2024-01-01 00:00:00', '2099-12-31 00:00:00', '1001', '正常', '2024-01-01 00:00:00', 0, 0, 100.00, '0001');

REPLACE INTO vip_bags (book_id, NATURE, NATURE_NAME, state, CARD_MONEY, ACCEPTID, STARTDATE, LOSEDATE, ORGAN) VALUES
('B0000001', '00', '储值', '正常', 100.00, '', '2024-01-01 00:00:00', '2099-12-31 00:00:00', '0001');
