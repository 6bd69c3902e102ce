-- Stand-in for the accounting program's database (new naming), for tests and local tries.
-- It is not the real schema: it holds only the tables and columns BrineLix reads, with a
-- small, coherent set of sample rows. Every date is relative to the moment the file is loaded,
-- so the data stays right on any day: reload it to "move" it to today.
-- Load:  mariadb -uroot < crystal.sql   (re-loadable: each table is dropped and rebuilt)
-- Journal = the source of every balance; it balances (debits = credits in base currency).
--   customer 1  علي حسين        250,000 owed since the opening entry 40 days ago, no payment since
--   customer 2  مريم جاسم        89,250 owed, debit limit 75,000, birthday tomorrow, installment plan
--   customer 3  حسن كاظم         34,500 owed: credit sale 25 days ago, due term 15 days, unpaid
--   customer 4  زينب عبد الله     added today (new customer), cash sale below cost today
--   customer 5  شركة النور        vendor, we owe it 100,000
--   cash box (account 10)        806,000 = ac_current_* = its tbl_account_balance currency-1 row
-- Batch types: receipt/payment carry ba_type_const 3 (BIGINT column).

CREATE DATABASE IF NOT EXISTS crystal_demo DEFAULT CHARACTER SET utf8mb4;
USE crystal_demo;
SET NAMES utf8mb4;
SET @n := NOW(), @d := CURDATE();
-- "today" stamps never fall before midnight nor after the load time
SET @t30 := GREATEST(TIMESTAMP(@d), @n - INTERVAL 30 MINUTE),
    @t60 := GREATEST(TIMESTAMP(@d), @n - INTERVAL 60 MINUTE),
    @t100 := GREATEST(TIMESTAMP(@d), @n - INTERVAL 100 MINUTE),
    @t120 := GREATEST(TIMESTAMP(@d), @n - INTERVAL 120 MINUTE),
    @t150 := GREATEST(TIMESTAMP(@d), @n - INTERVAL 150 MINUTE),
    @t180 := GREATEST(TIMESTAMP(@d), @n - INTERVAL 180 MINUTE),
    @old := @d - INTERVAL 400 DAY + INTERVAL 9 HOUR;

-- ---------------------------------------------------------------- reference tables
DROP TABLE IF EXISTS tbl_currency_list;
CREATE TABLE tbl_currency_list (
  cur_lst_id INT PRIMARY KEY, cur_lst_code VARCHAR(10), cur_lst_name VARCHAR(50),
  cur_lst_equal DECIMAL(18,6) NOT NULL DEFAULT 1, cur_lst_xe_delete TINYINT NULL);
INSERT INTO tbl_currency_list VALUES
 (1, 'د.ع', 'دينار عراقي', 1, 0),        -- base currency (a dollar here would switch divide mode on)
 (2, '$', 'دولار أمريكي', 1500, 0);

DROP TABLE IF EXISTS tbl_branch_list;
CREATE TABLE tbl_branch_list (br_list_id INT PRIMARY KEY, br_list_name VARCHAR(100), br_list_xe_delete TINYINT NULL);
INSERT INTO tbl_branch_list VALUES (1, 'الفرع الرئيسي', 0), (2, 'الفرع الثاني', 0);

DROP TABLE IF EXISTS tbl_users_list;
CREATE TABLE tbl_users_list (us_id INT PRIMARY KEY, us_login_name VARCHAR(50), us_full_name VARCHAR(100), us_id_branch INT);
INSERT INTO tbl_users_list VALUES (1, 'admin', 'أحمد علي', 1), (2, 'cashier2', 'سارة حسن', 2);

DROP TABLE IF EXISTS tbl_item_store;
CREATE TABLE tbl_item_store (it_st_id INT PRIMARY KEY, it_st_name VARCHAR(100), it_st_branch_id INT, it_st_xe_delete TINYINT NULL);
INSERT INTO tbl_item_store VALUES (1, 'المخزن الرئيسي', 1, 0), (2, 'مخزن الفرع الثاني', 2, 0);

DROP TABLE IF EXISTS tbl_pay_type;
CREATE TABLE tbl_pay_type (pay_type_id INT PRIMARY KEY, pay_type_name VARCHAR(50), pay_type_const INT);
INSERT INTO tbl_pay_type VALUES (1, 'نقدي', 1), (2, 'آجل', 2), (3, 'دفعة مقدمة', 3);

-- ---------------------------------------------------------------- accounts (stored totals set at the end)
DROP TABLE IF EXISTS tbl_account_list;
CREATE TABLE tbl_account_list (
  ac_id INT PRIMARY KEY, ac_code VARCHAR(20), ac_name VARCHAR(150), ac_cur_id INT NULL,
  ac_current_debit DECIMAL(18,3) NOT NULL DEFAULT 0, ac_current_credit DECIMAL(18,3) NOT NULL DEFAULT 0,
  ac_xe_date_ad DATETIME, ac_xe_user_ad INT, ac_xe_user_up INT NULL);
INSERT INTO tbl_account_list (ac_id, ac_code, ac_name, ac_cur_id, ac_xe_date_ad, ac_xe_user_ad) VALUES
 (10, '1811', 'الصندوق الرئيسي', 1, @old, 1),
 (20, '4101', 'المبيعات', 1, @old, 1),
 (21, '5101', 'المشتريات', 1, @old, 1),
 (30, '3101', 'رأس المال', 1, @old, 1),
 (40, '1200', 'زبون نقدي', 1, @old, 1),
 (101, '1201', 'علي حسين', 1, @old, 1),
 (102, '1202', 'مريم جاسم', 1, @old, 1),
 (103, '1203', 'حسن كاظم', 1, @old, 1),
 (104, '1204', 'زينب عبد الله', 1, @t150, 1),
 (105, '2201', 'شركة النور للتجارة', 1, @old, 1),
 (106, '1206', 'محمد صالح', 1, @d - INTERVAL 200 DAY + INTERVAL 10 HOUR, 2),
 (107, '1207', 'مصطفى كريم', 1, @d - INTERVAL 100 DAY + INTERVAL 10 HOUR, 1);

DROP TABLE IF EXISTS tbl_account_balance;
CREATE TABLE tbl_account_balance (
  ac_ba_id_parent INT, ac_ba_currency_id INT,
  ac_ba_current_debit DECIMAL(18,3) NOT NULL DEFAULT 0, ac_ba_current_credit DECIMAL(18,3) NOT NULL DEFAULT 0,
  PRIMARY KEY (ac_ba_id_parent, ac_ba_currency_id));

-- ---------------------------------------------------------------- customers and groups
DROP TABLE IF EXISTS tbl_cust_group;
CREATE TABLE tbl_cust_group (cu_gr_id INT PRIMARY KEY, cu_gr_name VARCHAR(100), cu_gr_parent_id INT NULL, cu_gr_xe_delete TINYINT NULL);
INSERT INTO tbl_cust_group VALUES (1, 'زبائن المفرد', 0, 0), (2, 'زبائن الجملة', 0, 0), (3, 'جملة - بغداد', 2, 0);

DROP TABLE IF EXISTS tbl_agent_region;
CREATE TABLE tbl_agent_region (reg_id INT PRIMARY KEY, reg_name VARCHAR(100), reg_xe_delete TINYINT NULL);
INSERT INTO tbl_agent_region VALUES (1, 'الكرادة', 0), (2, 'المنصور', 0);

DROP TABLE IF EXISTS tbl_agent;
CREATE TABLE tbl_agent (ag_id INT PRIMARY KEY, ag_name VARCHAR(100), ag_xe_delete TINYINT NULL);
INSERT INTO tbl_agent VALUES (1, 'كرار المندوب', 0);

DROP TABLE IF EXISTS tbl_cust_list;
CREATE TABLE tbl_cust_list (
  cu_id INT PRIMARY KEY, cu_acc_id INT, cu_name VARCHAR(150),
  cu_phone1 VARCHAR(50), cu_mobile1 VARCHAR(50), cu_phone2 VARCHAR(50), cu_mobile2 VARCHAR(50),
  cu_vendor TINYINT NULL, cu_debit_limit DECIMAL(18,3) NULL, cu_due_days INT NULL, cu_birth_date DATE NULL,
  cu_group_id INT NULL, cu_region_id INT NULL, cu_agent_id INT NULL, cu_address VARCHAR(200), cu_notes TEXT,
  cu_xe_date_ad DATETIME NULL, cu_xe_user_ad INT NULL, cu_xe_branch INT NULL, cu_xe_delete TINYINT NULL);
-- phones: 1 plain mobile; 2 '+964' with spaces; 3 mobile with spaces; 4 landline in phone1 but a
-- mobile in mobile2 (mobile2 wins); 6 landline only (used as is); 7 none (skipped by new-customer).
-- birthdays: 2 tomorrow, 3 in 12 days (years stepped back by multiples of 4, so 29 Feb stays valid)
INSERT INTO tbl_cust_list VALUES
 (1, 101, 'علي حسين', NULL, '07701234567', NULL, NULL, 0, 0, 0, NULL, 1, 1, 1, 'بغداد - الكرادة', '', @old, 1, 1, 0),
 (2, 102, 'مريم جاسم', '+964 770 123 4568', '', '', '', 0, 75000, 0, @d + INTERVAL 1 DAY - INTERVAL 36 YEAR, 3, 2, 1, 'بغداد - المنصور', 'زبونة جملة', @old, 1, 1, 0),
 (3, 103, 'حسن كاظم', '', '0780 555 1234', NULL, NULL, 0, 0, 15, @d + INTERVAL 12 DAY - INTERVAL 40 YEAR, 2, 1, NULL, 'بغداد', '', @old, 1, 1, 0),
 (4, 104, 'زينب عبد الله', '017181234', NULL, NULL, '07901112233', 0, 0, 0, NULL, 1, NULL, NULL, 'بغداد - الجادرية', 'زبونة جديدة', @t150, 1, 1, 0),
 (5, 105, 'شركة النور للتجارة', NULL, '07711223344', NULL, NULL, 1, 0, 0, NULL, NULL, NULL, NULL, 'بغداد - الشورجة', 'مورد', @old, 1, 1, 0),
 (6, 106, 'محمد صالح', '017654321', NULL, NULL, NULL, 0, 0, 0, NULL, 1, NULL, NULL, '', '', NULL, NULL, 2, 0),
 (7, 107, 'مصطفى كريم', NULL, NULL, '', NULL, 0, 0, 0, NULL, 1, NULL, NULL, '', '', @d - INTERVAL 100 DAY + INTERVAL 10 HOUR, 1, 1, 0);
ALTER TABLE tbl_cust_list ADD COLUMN cu_xe_user_up INT NULL;

-- ---------------------------------------------------------------- items (one row per item and unit)
DROP TABLE IF EXISTS tbl_item_list;
CREATE TABLE tbl_item_list (
  it_id INT PRIMARY KEY, it_item_id INT, it_unit_id INT, it_unit_name VARCHAR(50), it_unit_default TINYINT,
  it_unit_equal DECIMAL(18,3), it_name VARCHAR(150), it_code VARCHAR(30),
  it_un_price_cost DECIMAL(18,3), it_un_price_buy DECIMAL(18,3), it_un_price_sell_a DECIMAL(18,3),
  it_xe_date_up DATETIME, it_xe_user_up INT, it_xe_branch INT, it_xe_delete TINYINT NULL);
SET @iu := @d - INTERVAL 30 DAY + INTERVAL 9 HOUR;
INSERT INTO tbl_item_list VALUES
 (1, 1, 1, 'قطعة', 1, 1, 'زيت دوار الشمس 1 لتر', '1001', 2000, 2000, 2500, @iu, 1, 1, 0),
 (101, 1, 2, 'كارتون', 0, 12, 'زيت دوار الشمس 1 لتر', '1001-12', 24000, 24000, 29000, @iu, 1, 1, 0),
 (2, 2, 3, 'كيس', 1, 1, 'رز بسمتي 5 كغم', '1002', 9000, 9000, 11000, @iu, 1, 1, 0),
 (3, 3, 1, 'قطعة', 1, 1, 'سكر 1 كغم', '1003', 1000, 1000, 1250, @iu, 1, 1, 0),
 (4, 4, 4, 'علبة', 1, 1, 'حليب مجفف 400 غم', '1004', 4000, 4000, 5000, @iu, 1, 1, 0),
 (5, 5, 1, 'قطعة', 1, 1, 'شاي أسود 500 غم', '1005', 3000, 3000, 4000, @iu, 1, 1, 0);

-- minimums: rice in store 1 = 5 (today's sale 1006 leaves exactly 5); tea everywhere = 3 (store 0)
DROP TABLE IF EXISTS tbl_item_limit;
CREATE TABLE tbl_item_limit (it_item_id INT, it_store_id INT, it_limit_min DECIMAL(18,3), PRIMARY KEY (it_item_id, it_store_id));
INSERT INTO tbl_item_limit VALUES (2, 1, 5), (5, 0, 3);

-- ---------------------------------------------------------------- invoices
DROP TABLE IF EXISTS tbl_invoice_type;
CREATE TABLE tbl_invoice_type (in_type_id INT PRIMARY KEY, in_type_name VARCHAR(100), in_type_const INT,
  in_type_sort INT, in_type_ac_cash INT, in_type_xe_delete TINYINT NULL);
INSERT INTO tbl_invoice_type VALUES
 (1, 'فاتورة مبيع', 102, 1, 10, 0), (2, 'مرتجع مبيع', 104, 2, 10, 0),
 (3, 'فاتورة شراء', 105, 3, 10, 0), (4, 'مرتجع شراء', 107, 4, 10, 0);

DROP TABLE IF EXISTS tbl_invoice_list;
CREATE TABLE tbl_invoice_list (
  in_list_inv_id INT PRIMARY KEY, in_list_number INT, in_list_datetime DATETIME,
  in_list_type_id INT, in_list_type_const INT, in_list_cust_id INT NULL, in_list_acc_cust INT, in_list_acc_cash INT,
  in_list_payment_type INT, in_list_items_val DECIMAL(18,3), in_list_dis_val DECIMAL(18,3), in_list_dis_item DECIMAL(18,3) NOT NULL DEFAULT 0,
  in_list_inv_net DECIMAL(18,3), in_list_payment_val DECIMAL(18,3) NULL, in_list_items_cost DECIMAL(18,3), in_list_items_qty DECIMAL(18,3),
  in_list_cur_id INT NULL DEFAULT 1, in_list_cur_val DECIMAL(18,6) NULL DEFAULT 1,
  in_list_branch_id INT, in_list_xe_branch INT, in_list_store_id INT, in_list_desc TEXT,
  in_list_pending TINYINT NULL, in_list_due_days INT NULL, in_list_due_done TINYINT NULL,
  in_list_xe_user_ad INT, in_list_xe_date_ad DATETIME, in_list_xe_user_up INT NULL, in_list_xe_date_up DATETIME NULL,
  in_list_xe_delete TINYINT NOT NULL DEFAULT 0);
-- pay type 1 = cash (paid in full), 2 = credit (only in_list_payment_val paid now)
INSERT INTO tbl_invoice_list (in_list_inv_id, in_list_number, in_list_datetime, in_list_type_id, in_list_type_const,
  in_list_cust_id, in_list_acc_cust, in_list_acc_cash, in_list_payment_type, in_list_items_val, in_list_dis_val,
  in_list_inv_net, in_list_payment_val, in_list_items_cost, in_list_items_qty, in_list_branch_id, in_list_xe_branch,
  in_list_store_id, in_list_xe_user_ad, in_list_xe_date_ad, in_list_desc) VALUES
 (1, 301, @d - INTERVAL 35 DAY + INTERVAL 10 HOUR, 3, 105, 5, 105, 10, 2, 450000, 0, 450000, 150000, 450000, 105, 1, 1, 1, 1, NULL, 'شراء بضاعة، الباقي آجل'),
 (2, 1001, @d - INTERVAL 25 DAY + INTERVAL 11 HOUR, 1, 102, 3, 103, 10, 2, 34500, 0, 34500, 0, 28000, 12, 1, 1, 1, 1, NULL, 'آجل - لم يسدد'),
 (3, 1002, @d - INTERVAL 5 DAY + INTERVAL 12 HOUR, 1, 102, 6, 106, 10, 1, 29000, 0, 29000, 29000, 24000, 1, 1, 1, 1, 2, NULL, ''),
 (4, 1003, @d - INTERVAL 3 DAY + INTERVAL 10 HOUR, 1, 102, 2, 102, 10, 2, 39250, 0, 39250, 20000, 32000, 8, 1, 1, 1, 1, NULL, 'الباقي بالأقساط'),
 (5, 1004, @d - INTERVAL 2 DAY + INTERVAL 11 HOUR, 1, 102, 6, 106, 10, 1, 25000, 3000, 22000, 22000, 20000, 8, 1, 1, 1, 1, NULL, 'خصم 12%'),
 (6, 201, @d - INTERVAL 1 DAY + INTERVAL 12 HOUR, 2, 104, 6, 106, 10, 1, 5000, 0, 5000, 5000, 4000, 2, 1, 1, 1, 1, NULL, 'إرجاع قطعتي زيت'),
 (7, 1005, @d - INTERVAL 1 DAY + INTERVAL 13 HOUR, 1, 102, 1, 101, 10, 1, 12500, 0, 12500, 12500, 10000, 10, 1, 1, 1, 1, NULL, 'حُذفت'),
 (8, 1006, @t180, 1, 102, 2, 102, 10, 2, 110000, 0, 110000, 10000, 90000, 10, 1, 1, 1, 1, NULL, ''),
 (9, 1007, @t120, 1, 102, 4, 104, 10, 1, 10000, 0, 10000, 10000, 12000, 4, 1, 1, 1, 1, NULL, 'بيع بأقل من الكلفة'),
 (10, 1008, @t100, 1, 102, NULL, 40, 10, 1, 40000, 0, 40000, 40000, 30000, 10, 2, 2, 2, 2, NULL, 'زبون بلا بطاقة'),
 (11, 1009, @t30, 1, 102, 6, 106, 10, 1, 1250, 0, 1250, 1250, 1000, 1, 1, 1, 1, 1, NULL, 'معلقة');
UPDATE tbl_invoice_list SET in_list_xe_date_ad = in_list_datetime, in_list_xe_user_up = in_list_xe_user_ad, in_list_xe_date_up = in_list_datetime;
UPDATE tbl_invoice_list SET in_list_xe_delete = 1, in_list_xe_date_up = in_list_datetime + INTERVAL 1 HOUR WHERE in_list_inv_id = 7;
UPDATE tbl_invoice_list SET in_list_pending = 1 WHERE in_list_inv_id = 11;

DROP TABLE IF EXISTS tbl_invoice_det;
CREATE TABLE tbl_invoice_det (
  in_det_row_id INT PRIMARY KEY, in_det_list_id INT, in_det_sort_id INT, in_det_item_id INT, in_det_unit_id INT,
  in_det_qty_unit DECIMAL(18,3), in_det_qty_item DECIMAL(18,3), in_det_qty_gift DECIMAL(18,3) NOT NULL DEFAULT 0,
  in_det_price_val DECIMAL(18,3), in_det_total_net DECIMAL(18,3), in_det_cur_val DECIMAL(18,6) NULL DEFAULT 1,
  in_det_type_const INT, in_det_store_id INT NULL, in_det_tstore_id INT NULL DEFAULT 0, in_det_date_exp DATE NULL,
  KEY (in_det_list_id));
-- stock now: store 1 oil 44, rice 5 (= minimum), sugar 35, milk 8 (expires in 20 days), tea 6; store 2 tea 0
INSERT INTO tbl_invoice_det (in_det_row_id, in_det_list_id, in_det_sort_id, in_det_item_id, in_det_unit_id,
  in_det_qty_unit, in_det_qty_item, in_det_price_val, in_det_total_net, in_det_type_const, in_det_store_id, in_det_date_exp) VALUES
 (1, 1, 1, 1, 2, 5, 60, 24000, 120000, 105, 1, NULL),
 (2, 1, 2, 2, 3, 20, 20, 9000, 180000, 105, 1, NULL),
 (3, 1, 3, 3, 1, 50, 50, 1000, 50000, 105, 1, NULL),
 (4, 1, 4, 4, 4, 10, 10, 4000, 40000, 105, 1, @d + INTERVAL 20 DAY),
 (5, 1, 5, 5, 1, 10, 10, 3000, 30000, 105, 1, NULL),
 (6, 1, 6, 5, 1, 10, 10, 3000, 30000, 105, 2, NULL),
 (7, 2, 1, 3, 1, 10, 10, 1250, 12500, 102, 1, NULL),
 (8, 2, 2, 2, 3, 2, 2, 11000, 22000, 102, 1, NULL),
 (9, 3, 1, 1, 2, 1, 12, 29000, 29000, 102, 1, NULL),
 (10, 4, 1, 2, 3, 3, 3, 11000, 33000, 102, 1, NULL),
 (11, 4, 2, 3, 1, 5, 5, 1250, 6250, 102, 1, NULL),
 (12, 5, 1, 1, 1, 6, 6, 2500, 15000, 102, 1, NULL),
 (13, 5, 2, 4, 4, 2, 2, 5000, 10000, 102, 1, NULL),
 (14, 6, 1, 1, 1, 2, 2, 2500, 5000, 104, 1, NULL),
 (15, 7, 1, 3, 1, 10, 10, 1250, 12500, 102, 1, NULL),
 (16, 8, 1, 2, 3, 10, 10, 11000, 110000, 102, 1, NULL),
 (17, 9, 1, 5, 1, 4, 4, 2500, 10000, 102, 1, NULL),
 (18, 10, 1, 5, 1, 10, 10, 4000, 40000, 102, 2, NULL),
 (19, 11, 1, 3, 1, 1, 1, 1250, 1250, 102, 1, NULL);

-- ---------------------------------------------------------------- journal
-- Batch consts: 4 opening, 3 receipt/payment vouchers, 2 invoice postings.
DROP TABLE IF EXISTS tbl_batch_type;
CREATE TABLE tbl_batch_type (ba_type_id INT PRIMARY KEY, ba_type_name VARCHAR(100), ba_type_const BIGINT,
  ba_type_kind INT, ba_type_ac_main INT, ba_type_xe_delete TINYINT NULL);
INSERT INTO tbl_batch_type VALUES
 (1, 'سند قبض', 3, 1, 10, 0), (2, 'سند صرف', 3, 2, 10, 0), (3, 'قيد افتتاحي', 4, 0, 0, 0),
 (11, 'قيد فاتورة مبيع', 2, 0, 10, 0), (12, 'قيد مرتجع مبيع', 2, 0, 10, 0), (13, 'قيد فاتورة شراء', 2, 0, 10, 0);

DROP TABLE IF EXISTS tbl_view_batch_types;
CREATE TABLE tbl_view_batch_types (ba_list_type INT, ba_type_id INT, ba_type_name VARCHAR(100), PRIMARY KEY (ba_list_type, ba_type_id));
INSERT INTO tbl_view_batch_types VALUES
 (3, 1, 'سند قبض'), (3, 2, 'سند صرف'), (4, 3, 'قيد افتتاحي'),
 (2, 11, 'قيد فاتورة مبيع'), (2, 12, 'قيد مرتجع مبيع'), (2, 13, 'قيد فاتورة شراء');

DROP TABLE IF EXISTS tbl_batch_list;
CREATE TABLE tbl_batch_list (
  ba_list_bat_id INT PRIMARY KEY, ba_list_number INT, ba_list_datetime DATETIME,
  ba_list_type_const INT, ba_list_type_id INT, ba_list_desc VARCHAR(250), ba_list_cur_id INT NULL DEFAULT 1,
  ba_list_branch_id INT, ba_list_xe_branch INT, ba_list_xe_user_ad INT, ba_list_xe_user_up INT NULL,
  ba_list_xe_date_up DATETIME NULL, ba_list_xe_delete TINYINT NOT NULL DEFAULT 0);
INSERT INTO tbl_batch_list (ba_list_bat_id, ba_list_number, ba_list_datetime, ba_list_type_const, ba_list_type_id,
  ba_list_desc, ba_list_branch_id, ba_list_xe_user_ad) VALUES
 (1, 1, @d - INTERVAL 40 DAY + INTERVAL 9 HOUR, 4, 3, 'أرصدة أول المدة', 1, 1),
 (2, 301, @d - INTERVAL 35 DAY + INTERVAL 10 HOUR, 2, 13, 'فاتورة شراء 301', 1, 1),
 (3, 1001, @d - INTERVAL 25 DAY + INTERVAL 11 HOUR, 2, 11, 'فاتورة مبيع 1001', 1, 1),
 (4, 1002, @d - INTERVAL 5 DAY + INTERVAL 12 HOUR, 2, 11, 'فاتورة مبيع 1002', 1, 2),
 (5, 1003, @d - INTERVAL 3 DAY + INTERVAL 10 HOUR, 2, 11, 'فاتورة مبيع 1003', 1, 1),
 (6, 1, @d - INTERVAL 3 DAY + INTERVAL 15 HOUR, 3, 2, 'دفعة للمورد', 1, 1),
 (7, 1004, @d - INTERVAL 2 DAY + INTERVAL 11 HOUR, 2, 11, 'فاتورة مبيع 1004', 1, 1),
 (8, 1, @d - INTERVAL 2 DAY + INTERVAL 16 HOUR, 3, 1, 'قسط أول بالدولار', 1, 1),
 (9, 201, @d - INTERVAL 1 DAY + INTERVAL 12 HOUR, 2, 12, 'مرتجع مبيع 201', 1, 1),
 (10, 2, @d - INTERVAL 1 DAY + INTERVAL 13 HOUR, 3, 1, 'قبض من حسن (حُذف)', 1, 1),
 (11, 1006, @t180, 2, 11, 'فاتورة مبيع 1006', 1, 1),
 (12, 1007, @t120, 2, 11, 'فاتورة مبيع 1007', 1, 1),
 (13, 1008, @t100, 2, 11, 'فاتورة مبيع 1008', 2, 2),
 (14, 3, @t60, 3, 1, 'تسديد نقدي', 1, 1);
UPDATE tbl_batch_list SET ba_list_xe_branch = ba_list_branch_id, ba_list_xe_user_up = ba_list_xe_user_ad, ba_list_xe_date_up = ba_list_datetime;
UPDATE tbl_batch_list SET ba_list_xe_delete = 1, ba_list_xe_date_up = ba_list_datetime + INTERVAL 2 HOUR WHERE ba_list_bat_id = 10;

DROP TABLE IF EXISTS tbl_batch_det;
CREATE TABLE tbl_batch_det (
  ba_det_row_id INT PRIMARY KEY, ba_det_list_id INT, ba_det_acc_id INT,
  ba_det_debit DECIMAL(18,3) NOT NULL DEFAULT 0, ba_det_credit DECIMAL(18,3) NOT NULL DEFAULT 0, ba_det_desc VARCHAR(250),
  ba_det_cur_id INT NULL DEFAULT 1, ba_det_cur_val DECIMAL(18,6) NULL DEFAULT 1, KEY (ba_det_list_id), KEY (ba_det_acc_id));
INSERT INTO tbl_batch_det (ba_det_row_id, ba_det_list_id, ba_det_acc_id, ba_det_debit, ba_det_credit, ba_det_desc) VALUES
 (1, 1, 101, 250000, 0, 'رصيد أول المدة'), (2, 1, 10, 1000000, 0, 'رصيد أول المدة'), (3, 1, 30, 0, 1250000, 'رصيد أول المدة'),
 (4, 2, 21, 450000, 0, 'فاتورة شراء 301'), (5, 2, 105, 0, 450000, 'فاتورة شراء 301'),
 (6, 2, 105, 150000, 0, 'المدفوع نقداً'), (7, 2, 10, 0, 150000, 'المدفوع نقداً'),
 (8, 3, 103, 34500, 0, 'فاتورة مبيع 1001'), (9, 3, 20, 0, 34500, 'فاتورة مبيع 1001'),
 (10, 4, 10, 29000, 0, 'فاتورة مبيع 1002'), (11, 4, 20, 0, 29000, 'فاتورة مبيع 1002'),
 (12, 5, 102, 39250, 0, 'فاتورة مبيع 1003'), (13, 5, 20, 0, 39250, 'فاتورة مبيع 1003'),
 (14, 5, 10, 20000, 0, 'المقبوض نقداً'), (15, 5, 102, 0, 20000, 'المقبوض نقداً'),
 (16, 6, 105, 200000, 0, 'دفعة للمورد'), (17, 6, 10, 0, 200000, 'دفعة للمورد'),
 (18, 7, 10, 22000, 0, 'فاتورة مبيع 1004'), (19, 7, 20, 0, 22000, 'فاتورة مبيع 1004'),
 (20, 8, 10, 15000, 0, 'قسط أول'),
 (22, 9, 20, 5000, 0, 'مرتجع مبيع 201'), (23, 9, 10, 0, 5000, 'مرتجع مبيع 201'),
 (24, 10, 10, 5000, 0, 'قبض'), (25, 10, 103, 0, 5000, 'قبض'),
 (26, 11, 102, 110000, 0, 'فاتورة مبيع 1006'), (27, 11, 20, 0, 110000, 'فاتورة مبيع 1006'),
 (28, 11, 10, 10000, 0, 'المقبوض نقداً'), (29, 11, 102, 0, 10000, 'المقبوض نقداً'),
 (30, 12, 10, 10000, 0, 'فاتورة مبيع 1007'), (31, 12, 20, 0, 10000, 'فاتورة مبيع 1007'),
 (32, 13, 10, 40000, 0, 'فاتورة مبيع 1008'), (33, 13, 20, 0, 40000, 'فاتورة مبيع 1008'),
 (34, 14, 10, 15000, 0, 'تسديد نقدي'), (35, 14, 102, 0, 15000, 'تسديد نقدي');
-- the one dollar line: customer 2 paid $10 at 1,500 (= 15,000 into the cash box, line 20)
INSERT INTO tbl_batch_det VALUES (21, 8, 102, 0, 10, 'قسط أول 10$', 2, 1500);

-- stored totals = journal (live batches, base currency); per-currency rows in tbl_account_balance
UPDATE tbl_account_list a SET
  a.ac_current_debit = (SELECT IFNULL(SUM(d.ba_det_debit * d.ba_det_cur_val),0) FROM tbl_batch_det d JOIN tbl_batch_list b ON b.ba_list_bat_id = d.ba_det_list_id WHERE b.ba_list_xe_delete = 0 AND d.ba_det_acc_id = a.ac_id),
  a.ac_current_credit = (SELECT IFNULL(SUM(d.ba_det_credit * d.ba_det_cur_val),0) FROM tbl_batch_det d JOIN tbl_batch_list b ON b.ba_list_bat_id = d.ba_det_list_id WHERE b.ba_list_xe_delete = 0 AND d.ba_det_acc_id = a.ac_id);
INSERT INTO tbl_account_balance
  SELECT d.ba_det_acc_id, d.ba_det_cur_id, SUM(d.ba_det_debit), SUM(d.ba_det_credit)
  FROM tbl_batch_det d JOIN tbl_batch_list b ON b.ba_list_bat_id = d.ba_det_list_id
  WHERE b.ba_list_xe_delete = 0 GROUP BY d.ba_det_acc_id, d.ba_det_cur_id;

-- ---------------------------------------------------------------- installments (optional feature)
-- invoice 1003: 20,000 paid at once, 19,250 in two installments; the first (15,000) was paid
-- two days ago with the dollar receipt, the second falls due in 28 days.
DROP TABLE IF EXISTS tbl_installment_list;
CREATE TABLE tbl_installment_list (
  nt_list_id INT PRIMARY KEY, nt_list_number INT, nt_list_datetime DATETIME, nt_list_ac_cust INT,
  nt_list_total DECIMAL(18,3), nt_list_payment DECIMAL(18,3), nt_list_value DECIMAL(18,3), nt_list_desc VARCHAR(250),
  nt_list_source_id INT, nt_list_curr_id INT, nt_list_curr_val DECIMAL(18,6), nt_list_xe_branch INT,
  nt_list_xe_user_ad INT, nt_list_xe_user_up INT, nt_list_xe_delete TINYINT NULL);
INSERT INTO tbl_installment_list VALUES
 (1, 1, @d - INTERVAL 3 DAY + INTERVAL 10 HOUR, 102, 39250, 20000, 15000, 'أقساط فاتورة 1003', 4, 1, 1, 1, 1, 1, 0);

DROP TABLE IF EXISTS tbl_installment_det;
CREATE TABLE tbl_installment_det (
  nt_det_id INT PRIMARY KEY, nt_det_list_id INT, nt_det_date DATE, nt_det_value DECIMAL(18,3),
  nt_det_paid TINYINT NOT NULL DEFAULT 0, nt_det_paid_date DATE NULL, nt_det_paid_time TIME NULL,
  nt_det_ignore TINYINT NULL, nt_det_xe_branch INT NULL);
INSERT INTO tbl_installment_det VALUES
 (1, 1, @d - INTERVAL 2 DAY, 15000, 1, @d - INTERVAL 2 DAY, '16:00:00', 0, 1),
 (2, 1, @d + INTERVAL 28 DAY, 4250, 0, NULL, NULL, 0, NULL);
