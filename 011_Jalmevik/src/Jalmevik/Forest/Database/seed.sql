-- Seed data for a new maxpos database (tables from ExData_Function.TBCreateSQL).
-- Company 100001, store 0001, terminal POS01; operator 1001, password 1 (rights B2 and every key's code);
-- operator 1002, password 2, with the sale's basic keys only: other 功能 tiles ask for a supervisor (w_authen).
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
('POS01', 'MempriceON', 'YES'),
('POS01', 'wfacepay', '微信');

REPLACE INTO pos_config (CORPID, ORGAN, CODE, TITLE, MESSAGE, STATE) VALUES
('100001', 'ALL', 'SpeekType', '语音类型', 'SpeechSynthesizer', '正常');

-- 收银员
REPLACE INTO receiver (CORPID, CODE, NAME, PASSWORD, PUR_ORDER, STATE) VALUES
('100001', '1001', '收银员', '1', NULL, '正常'),
('100001', '1002', '收银员2', '2', NULL, '正常');

REPLACE INTO receiver_pur (CORPID, CODE, PUR_GRADE, REMARK) VALUES
('100001', '1001', ',B2,02,03,04,05,06,07,08,09,11,15,17,29,94,B1,E7,10,13,14,16,18,19,20,21,22,23,24,26,27,28,30,31,32,33,34,35,36,37,38,39,40,41,42,43,44,45,46,47,48,49,50,51,52,53,54,55,56,57,58,WP,WP1,WP2,WP3,WP4,WP5,WP6,WP7,WP8,WP9,', '收银主管'),
('100001', '1002', ',02,03,05,07,15,17,29,B1,', '收银员');

-- 付款方式
REPLACE INTO code_list (CORPID, CLASS, CODE, NAME, STATE) VALUES
('100001', 'OP', '01', '其它支付', '正常');

-- 按键 (keycode = Windows virtual key: F1..F12 = 112..123, Home 36, End 35, A..Z 65..90; 1001 and above is no
-- key: the function is a tile only). The touch and mobile tills' 功能 list every row with keycode>0.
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
('POS01->11', '100001', 'POS01', '11', 'ue_key_opendevice', '开柜', 36, 'Home', '功能键', 0),
('POS01->10', '100001', 'POS01', '10', 'ue_key_itemdiscount', '单品折扣', 68, 'D', '功能键', 0),
('POS01->13', '100001', 'POS01', '13', 'ue_key_billdiscount', '整单折扣', 66, 'B', '功能键', 0),
('POS01->14', '100001', 'POS01', '14', 'ue_key_itemrebate', '单品折让', 82, 'R', '功能键', 0),
('POS01->16', '100001', 'POS01', '16', 'ue_key_billrebate', '整单折让', 90, 'Z', '功能键', 0),
('POS01->18', '100001', 'POS01', '18', 'ue_key_changeprice', '改价', 80, 'P', '功能键', 0),
('POS01->19', '100001', 'POS01', '19', 'ue_key_price', '联营单价', 74, 'J', '功能键', 0),
('POS01->20', '100001', 'POS01', '20', 'ue_key_xk', '会员充值', 88, 'X', '功能键', 0),
('POS01->21', '100001', 'POS01', '21', 'ue_key_cardquery', '卡查询', 67, 'C', '功能键', 0),
('POS01->22', '100001', 'POS01', '22', 'ue_key_debitcard', '储值卡', 1001, '', '功能键', 0),
('POS01->23', '100001', 'POS01', '23', 'ue_key_cardpre_pay', '提货卡', 84, 'T', '功能键', 0),
('POS01->24', '100001', 'POS01', '24', 'ue_key_cardyq', '用券', 89, 'Y', '功能键', 0),
('POS01->26', '100001', 'POS01', '26', 'ue_key_cardfq', '发券', 70, 'F', '功能键', 0),
('POS01->27', '100001', 'POS01', '27', 'ue_key_showfq', '显示发券', 1002, '', '功能键', 0),
('POS01->28', '100001', 'POS01', '28', 'ue_key_wkq_choose', '微卡券', 87, 'W', '功能键', 0),
('POS01->30', '100001', 'POS01', '30', 'ue_key_wkq_choose1', '会员微卡券', 1003, '', '功能键', 0),
('POS01->31', '100001', 'POS01', '31', 'ue_key_wkqzk', '微卡券折扣', 1004, '', '功能键', 0),
('POS01->32', '100001', 'POS01', '32', 'ue_key_zkq', '折扣券', 1005, '', '功能键', 0),
('POS01->33', '100001', 'POS01', '33', 'ue_key_discounts', '会员卡折扣券', 1006, '', '功能键', 0),
('POS01->34', '100001', 'POS01', '34', 'ue_key_total_noprint', '总计不打印', 1007, '', '功能键', 0),
('POS01->35', '100001', 'POS01', '35', 'ue_key_hmcx', '会员特价购', 72, 'H', '功能键', 0),
('POS01->36', '100001', 'POS01', '36', 'ue_key_hyth', '会员提货', 1008, '', '功能键', 0),
('POS01->37', '100001', 'POS01', '37', 'ue_key_advent', '临期打折', 76, 'L', '功能键', 0),
('POS01->38', '100001', 'POS01', '38', 'ue_key_bulkcargo', '散货金额', 83, 'S', '功能键', 0),
('POS01->39', '100001', 'POS01', '39', 'ue_key_bags', '购物袋', 71, 'G', '功能键', 0),
('POS01->40', '100001', 'POS01', '40', 'ue_key_amount', '修改数量', 1009, '', '功能键', 0),
('POS01->41', '100001', 'POS01', '41', 'ue_key_creditcard', '信用卡', 1010, '', '功能键', 0),
('POS01->42', '100001', 'POS01', '42', 'ue_key_bankpay', '银行卡支付', 1011, '', '功能键', 0),
('POS01->43', '100001', 'POS01', '43', 'ue_key_bankyd', '移动支付', 1012, '', '功能键', 0),
('POS01->44', '100001', 'POS01', '44', 'ue_key_dy', '抖音', 1013, '', '功能键', 0),
('POS01->45', '100001', 'POS01', '45', 'ue_key_debitcard_supply', '储值卡充值', 1014, '', '功能键', 0),
('POS01->46', '100001', 'POS01', '46', 'ue_key_onlinepay_query', '支付查询', 81, 'Q', '功能键', 0),
('POS01->47', '100001', 'POS01', '47', 'ue_key_clearbalance', '清除支付', 75, 'K', '功能键', 0),
('POS01->48', '100001', 'POS01', '48', 'ue_key_billrecur', '补打小票', 1015, '', '功能键', 0),
('POS01->49', '100001', 'POS01', '49', 'ue_key_billrecur_withwkq', '补打微卡券凭条', 1016, '', '功能键', 0),
('POS01->50', '100001', 'POS01', '50', 'ue_key_billrecur_invoice', '补打发票', 1017, '', '功能键', 0),
('POS01->51', '100001', 'POS01', '51', 'ue_key_upload', '上传数据', 85, 'U', '功能键', 0),
('POS01->52', '100001', 'POS01', '52', 'ue_key_logoff', '注销', 1018, '', '功能键', 0),
('POS01->53', '100001', 'POS01', '53', 'ue_key_enter', '确定', 1019, '', '功能键', 0),
('POS01->54', '100001', 'POS01', '54', 'ue_key_function', '功能', 1020, '', '功能键', 0),
('POS01->55', '100001', 'POS01', '55', 'ue_key_vipcard', '输入会员', 86, 'V', '功能键', 0),
('POS01->56', '100001', 'POS01', '56', 'ue_key_keymap', '功能选择', 1021, '', '功能键', 0),
('POS01->57', '100001', 'POS01', '57', 'ue_key_integral_comm', '积分支付', 73, 'I', '功能键', 0),
('POS01->58', '100001', 'POS01', '58', 'ue_key_wallet_choose', '选择支付通道', 1022, '', '功能键', 0),
('POS01->WP', '100001', 'POS01', 'WP', 'ue_key_wallet', '扫码支付', 1023, '', '功能键', 0),
('POS01->WP1', '100001', 'POS01', 'WP1', 'ue_key_wallet1', '支付通道1', 1024, '', '功能键', 0),
('POS01->WP2', '100001', 'POS01', 'WP2', 'ue_key_wallet2', '支付通道2', 1025, '', '功能键', 0),
('POS01->WP3', '100001', 'POS01', 'WP3', 'ue_key_wallet3', '支付通道3', 1026, '', '功能键', 0),
('POS01->WP4', '100001', 'POS01', 'WP4', 'ue_key_wallet4', '支付通道4', 1027, '', '功能键', 0),
('POS01->WP5', '100001', 'POS01', 'WP5', 'ue_key_wallet5', '支付通道5', 1028, '', '功能键', 0),
('POS01->WP6', '100001', 'POS01', 'WP6', 'ue_key_wallet6', '支付通道6', 1029, '', '功能键', 0),
('POS01->WP7', '100001', 'POS01', 'WP7', 'ue_key_wallet7', '支付通道7', 1030, '', '功能键', 0),
('POS01->WP8', '100001', 'POS01', 'WP8', 'ue_key_wallet8', '支付通道8', 1031, '', '功能键', 0),
('POS01->WP9', '100001', 'POS01', 'WP9', 'ue_key_wallet9', '支付通道9', 1032, '', '功能键', 0);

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
('B0000001', '00', '储值', '正常', 100.00, '', '2024-01-01 00:00:00', '2099-12-31 00:00:00', '0001'),
('B0000001', '10', '代金券', '正常', 5.00, 'Q0001', '2024-01-01 00:00:00', '2099-12-31 00:00:00', '0001');

-- 收券规则: 代金券 (card type 10) are taken for 全麦面包, one 5.00 coupon for each 5.00 of its sales (用券, key Y).
REPLACE INTO salefq_info (CORPID, ID, BILLID, DEPART, CODE, TTYPE, SUM_SELL, MONEY_PRE, STARTDATE, ENDDATE, STATE, TYPE, BILL_TYPE, KD) VALUES
('100001', 'R1-10000004', 'R1', '商品', '10000004', '10', 0, 0, '2024-01-01 00:00:00', '2099-12-31 00:00:00', '正常', '收券规则', '商品促销送券设置', 'seed-fq-R1-10000004'),
('100001', 'R1', '', '', '', '10', 5, 5, '2024-01-01 00:00:00', '2099-12-31 00:00:00', '正常', '收券规则', '促销送券规则设置', 'seed-fq-R1');
