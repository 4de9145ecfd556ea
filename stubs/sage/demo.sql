-- Stand-in for the accounting package's company database, for local runs and tests: demo rows.
-- make-company.sh loads this after schema.sql. These rows are input for local runs, not answers.

INSERT INTO COMPANY (COMPANY_NAME, ADDRESS_1, ADDRESS_2, ADDRESS_3, ADDRESS_4, ADDRESS_5,
                     TELEPHONE, EMAIL, VAT_REG_NUMBER, COMPANY_REGISTRATION_NUMBER, COUNTRY_CODE,
                     CURRENCY_CODE, ACCOUNTS_VERSION, FINANCIAL_YEAR, START_MONTH, LOCK_DATE,
                     CLOSED_LEDGER_ENABLED, RETAINED_EARNINGS_NOMINAL, RECORD_MODIFY_DATE)
VALUES ('Demo Trading Ltd', 'Unit 4 Riverside Park', 'Mill Lane', 'Northampton', 'Northants', 'NN1 2AB',
        '01604 555010', 'accounts@demo-trading.example', 'GB123456789', '01234567', 'GB',
        'GBP', 34, 2025, 4, '2025-03-31',
        1, '3200', '2025-04-02 09:00:00');

INSERT INTO USERS (USER_NAME, PASSWORD) VALUES ('MANAGER', 'manager');
INSERT INTO USERS (USER_NAME, PASSWORD) VALUES ('SYNC', 'manager');

-- Products. OLD-TABLE is deleted (and changed lately, so a delta would meet it); BOLT-M8 has no
-- modify stamp (only a full read meets it); DESK-SET and OFFICE-PACK are assemblies (STOCK_COMP).
INSERT INTO STOCK (STOCK_CODE, DESCRIPTION, SALES_PRICE, COST_PRICE, QTY_IN_STOCK, REORDER_LEVEL, RECORD_MODIFY_DATE, RECORD_DELETED) VALUES
    ('BOLT-M6',     'Hex bolt M6 x 30, box of 100',   8.50,   3.20, 240, 50, '2025-01-14 08:30:00', 0),
    ('CHAIR-OAK',   'Oak dining chair',              89.00,  41.00,  12,  4, '2025-05-02 16:45:10', 0),
    ('DESK-120',    'Office desk 1200mm',           179.99,  95.50,   5,  2, '2025-06-18 11:05:00', 0),
    ('LAMP-LED',    'LED desk lamp',                 24.95,  11.75,  60, 10, '2024-11-30 14:20:00', 0),
    ('OLD-TABLE',   'Pine table (discontinued)',     45.00,  20.00,   0,  0, '2025-06-20 08:00:00', 1),
    ('DESK-SET',    'Desk, two chairs and a lamp',  349.00, 189.25,   0,  0, '2025-03-01 10:00:00', 0),
    ('BOLT-M8',     'Hex bolt M8 x 40, box of 50',    9.75,   4.10,  80, 20, NULL,                  0),
    ('OFFICE-PACK', 'Office pack: desk set, bolts', 365.00, 198.85,   0,  0, '2025-03-01 10:05:00', 0);

-- Customers. ABS001 carries every column; ZED999 is deleted (lately, so a delta meets it).
INSERT INTO SALES_LEDGER (ACCOUNT_REF, NAME, CONTACT_NAME, ADDRESS_1, ADDRESS_2, CITY, COUNTY, POSTCODE, COUNTRY_CODE,
        TELEPHONE, TELEPHONE_2, FAX, EMAIL, EMAIL_2, EMAIL_3, EMAIL_4, EMAIL_5, EMAIL_6, WEBSITE,
        TWITTER_ADDRESS, LINKEDIN_ADDRESS, FACEBOOK_ADDRESS, TRADE_CONTACT, BALANCE, CREDIT_LIMIT, DISCOUNT_RATE,
        DISCOUNT_TYPE, PRICE_LIST_REF, PRICING_REF, CURRENCY_CODE, DEFAULT_TAX_CODE, DEFAULT_NOMINAL_CODE,
        USE_DEFAULT_TAX_FOR_SALES, USE_DEFAULT_NOMINAL_FOR_SALES, DEPARTMENT_NUMBER, VAT_NUMBER, EORI_NUMBER,
        UKIMS_NUMBER, COMPANY_REG_NUMBER, DUNS_NUMBER, ANALYSIS_1, ANALYSIS_2, ANALYSIS_3, ANALYSIS_4, ANALYSIS_5,
        ANALYSIS_6, TRADING_TERMS, INCOTERMS, SETTLEMENT_DUE_DAYS, SETTLEMENT_DISCOUNT_RATE, PAYMENT_DUE_DAYS,
        PAYMENT_DUE_FROM, AVERAGE_PAY_DAYS, CREDIT_REF, BUREAU_CODE, CREDIT_POSITION_CODE, ACCOUNT_STATUS_CODE,
        ACCOUNT_STATUS_TEXT, ACCOUNT_OPENED_DATE, LAST_CREDIT_REVIEW, NEXT_CREDIT_REVIEW, CREDIT_APPLIED_DATE,
        CREDIT_RECEIVED_DATE, CREDIT_MEMO, ON_HOLD, ACCOUNT_ON_HOLD, INACTIVE_FLAG, PRIORITY_CUSTOMER,
        CAN_CHARGE_CREDIT, RESTRICT_MAILING, TERMS_AGREED, EXCLUDE_PAYMENT_REMINDERS, LETTERS_VIA_EMAIL,
        ONLINE_RECEIPTS, BANK_NAME, BANK_ADDRESS_1, BANK_ADDRESS_2, BANK_ADDRESS_3, BANK_ADDRESS_4, BANK_ADDRESS_5,
        BANK_ACCOUNT_NAME, BANK_SORT_CODE, BANK_ACCOUNT_NUMBER, BACS_REF, BANK_IBAN, BANK_BIC, BANK_ROLL_NUMBER,
        BANK_ADDITIONAL_REF_1, BANK_ADDITIONAL_REF_2, BANK_ADDITIONAL_REF_3, PAYMENT_METHOD_ID, DD_LAST_UPDATED,
        DD_MANDATE_REF, DD_MANDATE_ID, RECORD_MODIFY_DATE, RECORD_DELETED) VALUES
    ('ABS001', 'Abbey Supplies Ltd', 'Jane Abbey', '12 Abbey Road', 'Eastfield', 'Peterborough', 'Cambs', 'PE1 4XY', 'GB',
        '01733 555100', '07700 900100', '01733 555101', 'jane@abbey.example', 'accounts@abbey.example', 'orders@abbey.example', 'ceo@abbey.example', 'stores@abbey.example', 'hr@abbey.example', 'www.abbey.example',
        '@abbeysupplies', 'linkedin.example/abbey', 'facebook.example/abbey', 'Mark Abbey', 1250.40, 5000, 2.5,
        1, 'WHOLESALE', 'PL01', 1, 'T1', '4000',
        1, 0, 2, 'GB987654321', 'GB987654321000',
        'XIUKIM98765432100020250101', '07654321', '123456789', 'Trade', 'North', 'Key', 'Net', 'Monthly', 'A',
        'Net 30', 3, 10, 1.5, 30,
        1, 27.5, 'CR-ABS', 2, 1, 0,
        'Open', '2019-04-01', '2025-01-15', '2026-01-15', '2019-03-20',
        '2019-03-28', 'Reviewed annually', 0, 0, 0, 1,
        1, 0, 1, 0, 1,
        1, 'Northern Bank', '1 High St', 'Peterborough', 'Cambs', 'PE1 1AA', 'UK',
        'Abbey Supplies Ltd', '012345', '00123456', 'ABBEY', 'GB29NWBK60161331926819', 'NWBKGB2L', 'R-77',
        'REF-A', 'REF-B', 'REF-C', 3, '2025-02-01',
        'MANDATE-ABS', 'MID-0001', '2025-03-12 10:00:00', 0);
INSERT INTO SALES_LEDGER (ACCOUNT_REF, NAME, CONTACT_NAME, EMAIL, BALANCE, CREDIT_LIMIT, CURRENCY_CODE, RECORD_MODIFY_DATE, RECORD_DELETED) VALUES
    ('BRI002', 'Bright Interiors',        'Tom Bright',   'tom@bright.example',       0.00, 2500, 1,    '2025-06-01 09:15:30', 0),
    ('CAS003', 'Castle Office Furniture', 'Amy Castle',   'amy@castle.example',     318.00, 3000, 1,    '2024-12-20 17:40:00', 0),
    ('O''NEIL', 'O''Neil & Sons',          'Pat O''Neil',  'pat@oneil.example',       99.99, 1000, NULL, '2025-05-05 08:00:00', 0),
    ('ZED999', 'Zed Closed Account',      NULL,           NULL,                       0.00,    0, NULL, '2025-06-21 09:09:09', 1);

-- Suppliers. TIM002 carries every column; OLD004 is deleted.
INSERT INTO PURCHASE_LEDGER (ACCOUNT_REF, NAME, CONTACT_NAME, ADDRESS_1, ADDRESS_2, CITY, COUNTY, POSTCODE, COUNTRY_CODE,
        TELEPHONE, TELEPHONE_2, FAX, EMAIL, EMAIL_2, EMAIL_3, EMAIL_4, EMAIL_5, EMAIL_6, WEBSITE, TWITTER, LINKEDIN,
        FACEBOOK, TRADE_CONTACT, BALANCE, CREDIT_LIMIT, DISCOUNT_RATE, CURRENCY_CODE, DEFAULT_TAX_CODE,
        DEFAULT_NOMINAL_CODE, USE_DEFAULT_TAX_FOR_PURCHASES, USE_DEFAULT_NOMINAL_FOR_PURCHASES, DEPARTMENT_NUMBER,
        VAT_NUMBER, EORI_NUMBER, UKIMS_NUMBER, COMPANY_REG_NUMBER, DUNS_NUMBER, ANALYSIS_1, ANALYSIS_2, ANALYSIS_3,
        ANALYSIS_4, ANALYSIS_5, ANALYSIS_6, TRADING_TERMS, INCOTERMS, SETTLEMENT_DUE_DAYS, SETTLEMENT_DISCOUNT_RATE,
        PAYMENT_DUE_DAYS, PAYMENT_DUE_FROM, AVERAGE_PAY_DAYS, CREDIT_REFERENCE, BUREAU_CODE, CREDIT_POSITION,
        ACCOUNT_STATUS, ACCOUNT_OPENED, LAST_CREDIT_REVIEW, NEXT_CREDIT_REVIEW, CREDIT_APPLICATION_DATE,
        CREDIT_RECEIVED_DATE, MEMO, ON_HOLD, INACTIVE_FLAG, PRIORITY_SUPPLIER, CAN_CHARGE_CREDIT, RESTRICT_MAILING,
        TERMS_AGREED, EXCLUDE_PAYMENT_REMINDERS, LETTERS_VIA_EMAIL, ONLINE_PAYMENTS, BANK_NAME, BANK_ADDRESS_1,
        BANK_ADDRESS_2, BANK_ADDRESS_3, BANK_ADDRESS_4, BANK_ADDRESS_5, BANK_ACCOUNT_NAME, BANK_SORT_CODE,
        BANK_ACCOUNT_NUMBER, BACS_REF, BANK_IBAN, BANK_BIC, BANK_ROLL_NUMBER, BANK_ADDITIONAL_REF_1,
        BANK_ADDITIONAL_REF_2, BANK_ADDITIONAL_REF_3, PAYMENT_METHOD_ID, RECORD_MODIFY_DATE, RECORD_DELETED) VALUES
    ('TIM002', 'Timber Wholesale Ltd', 'Rob Timber', 'Sawmill Yard', 'Forest Way', 'Hereford', 'Herefordshire', 'HR1 2TW', 'GB',
        '01432 555200', '07700 900200', '01432 555201', 'orders@timber.example', 'accounts@timber.example', 'sales@timber.example', 'md@timber.example', 'yard@timber.example', 'qa@timber.example', 'www.timber.example', '@timberwholesale', 'linkedin.example/timber',
        'facebook.example/timber', 'Sue Timber', 1890.50, 10000, 3.0, 2, 'T1',
        '5000', 1, 1, 1,
        'GB112233445', 'GB112233445000', 'XIUKIM11223344500020250101', '03344556', '987654321', 'Wood', 'West', 'Main',
        'Bulk', 'Weekly', 'B', 'Net 60', 2, 14, 2.0,
        60, 2, 41.25, 'CR-TIM', 4, 2,
        1, '2018-09-01', '2025-02-01', '2026-02-01', '2018-08-15',
        '2018-08-30', 'Call before delivery', 0, 0, 1, 1, 0,
        1, 1, 1, 1, 'Western Bank', '2 Market Sq', 'Hereford', 'Herefordshire', 'HR1 1AB', 'UK', 'Timber Wholesale Ltd', '204060',
        '00998877', 'TIMBER', 'GB33BUKB20201555555555', 'BUKBGB22', 'R-88', 'TREF-A',
        'TREF-B', 'TREF-C', 2, '2025-06-10 15:30:00', 0);
INSERT INTO PURCHASE_LEDGER (ACCOUNT_REF, NAME, CONTACT_NAME, EMAIL, BALANCE, CURRENCY_CODE, RECORD_MODIFY_DATE, RECORD_DELETED) VALUES
    ('FAS001', 'Fastenings Direct',   'Ian Fast',   'sales@fastenings.example', 420.00, 1,    '2025-02-27 12:00:00', 0),
    ('LIG003', 'Lighting World',      NULL,         NULL,                          0.00, NULL, '2024-08-08 08:08:08', 0),
    ('OLD004', 'Old Saw Mills',       NULL,         NULL,                          0.00, 1,    '2025-06-12 10:00:00', 1);

INSERT INTO NOMINAL_LEDGER (ACCOUNT_REF, NAME, BALANCE, RECORD_MODIFY_DATE, RECORD_DELETED) VALUES
    ('1100', 'Debtors Control Account',   1668.39, '2025-06-01 09:15:30', 0),
    ('1200', 'Bank Current Account',      8840.25, '2025-06-10 15:30:00', 0),
    ('2100', 'Creditors Control Account', -2310.50, '2025-06-10 15:30:00', 0),
    ('2200', 'Sales Tax Control Account', -412.10, '2025-05-05 08:00:00', 0),
    ('3200', 'Profit and Loss Account',       0.00, '2025-04-01 00:00:00', 0),
    ('4000', 'Sales Type A',              -9120.00, '2025-06-01 09:15:30', 0),
    ('5000', 'Materials Purchased',        4230.00, '2025-06-10 15:30:00', 0),
    ('9990', 'Old Suspense Account',          0.00, '2025-06-15 12:00:00', 1);

INSERT INTO AUDIT_HEADER (TRAN_NUMBER, TYPE, ACCOUNT_REF, BANK_CODE, DATE, DETAILS, NET_AMOUNT, TAX_AMOUNT, GROSS_AMOUNT, RECORD_MODIFY_DATE, DELETED_FLAG) VALUES
    (1, 'SI', 'ABS001', '1200', '2025-03-12', 'Invoice 1001',          1042.00, 208.40, 1250.40, '2025-03-12 10:00:00', 0),
    (2, 'PI', 'FAS001', '1200', '2025-02-27', 'Bolts restock',          350.00,  70.00,  420.00, '2025-02-27 12:00:00', 0),
    (3, 'SI', 'CAS003', '1200', '2024-12-20', 'Invoice 1002',           265.00,  53.00,  318.00, '2024-12-20 17:40:00', 0),
    (4, 'SR', 'BRI002', '1200', '2025-06-01', 'Payment received',       450.00,   0.00,  450.00, '2025-06-01 09:15:30', 0),
    (5, 'PI', 'TIM002', '1200', '2025-06-10', 'Oak boards',            1575.42, 315.08, 1890.50, '2025-06-10 15:30:00', 0),
    (6, 'JD', '5000',   NULL,   '2025-04-01', 'Opening stock journal',  100.00,   0.00,  100.00, '2025-04-01 00:00:00', 1),
    (7, 'SI', 'O''NEIL', '1200', '2025-05-05', 'Invoice 1003',            83.33,  16.66,   99.99, '2025-05-05 08:00:00', 0);

-- Sales orders. Order 2 changed only in a line after its header; order 4 is deleted.
INSERT INTO SALES_ORDER (ORDER_NUMBER, ACCOUNT_REF, CUST_ORDER_NUMBER, ORDER_DATE, DESPATCH_DATE, NET_AMOUNT, TAX_AMOUNT, GROSS_AMOUNT, RECORD_MODIFY_DATE, RECORD_DELETED) VALUES
    (1, 'ABS001', 'WEB-1001', '2025-03-10', '2025-03-12', 355.94, 71.19, 427.13, '2025-03-12 09:00:00', 0),
    (2, 'BRI002', 'WEB-1002', '2025-05-28', NULL,         178.00, 35.60, 213.60, '2025-05-28 11:00:00', 0),
    (3, 'CAS003', 'WEB-1003', '2025-06-10', NULL,          24.95,  4.99,  29.94, '2025-06-10 16:00:00', 0),
    (4, 'O''NEIL', 'WEB-1004', '2025-06-11', NULL,          8.50,  1.70,  10.20, '2025-06-11 09:00:00', 1);

INSERT INTO SOP_ITEM (ITEM_ID, ORDER_NUMBER, ITEM_NUMBER, STOCK_CODE, DESCRIPTION, QUANTITY, UNIT_PRICE, NET_AMOUNT, TAX_AMOUNT, TAX_CODE, NOMINAL_CODE, FULL_NET, DISCOUNT_AMOUNT, ADD_DISC_RATE, RECORD_MODIFY_DATE) VALUES
    (1, 1, 1, 'DESK-120',  'Office desk 1200mm', 1, 179.99, 175.49, 35.10, 'T1', '4000', 179.99, 4.50, 2.5, '2025-03-12 09:00:00'),
    (2, 1, 2, 'CHAIR-OAK', 'Oak dining chair',   2,  89.00, 180.45, 36.09, 'T1', '4000', 178.00, NULL, NULL, '2025-03-12 09:00:00'),
    (3, 2, 1, 'CHAIR-OAK', 'Oak dining chair',   2,  89.00, 178.00, 35.60, 'T1', '4000', NULL,   NULL, NULL, '2025-06-05 10:30:00'),
    (4, 3, 1, 'LAMP-LED',  'LED desk lamp',      1,  24.95,  24.95,  4.99, 'T1', '4000', NULL,   NULL, NULL, '2025-06-10 16:00:00'),
    (5, 4, 1, 'BOLT-M6',   'Hex bolt M6 x 30',   1,   8.50,   8.50,  1.70, 'T1', '4000', NULL,   NULL, NULL, '2025-06-11 09:00:00');

-- Purchase orders. Order 3 is deleted.
INSERT INTO PURCHASE_ORDER (ORDER_NUMBER, ACCOUNT_REF, ORDER_DATE, NET_AMOUNT, TAX_AMOUNT, GROSS_AMOUNT, RECORD_MODIFY_DATE, RECORD_DELETED) VALUES
    (1, 'FAS001', '2025-02-20',  350.00,  70.00,  420.00, '2025-02-20 10:00:00', 0),
    (2, 'TIM002', '2025-06-08', 1575.42, 315.08, 1890.50, '2025-06-08 12:00:00', 0),
    (3, 'LIG003', '2025-06-09',  117.50,  23.50,  141.00, '2025-06-09 09:30:00', 1);

INSERT INTO POP_ITEM (ITEM_ID, ORDER_NUMBER, ITEM_NUMBER, STOCK_CODE, DESCRIPTION, QUANTITY, UNIT_PRICE, NET_AMOUNT, TAX_AMOUNT, TAX_CODE, NOMINAL_CODE, FULL_NET, DISCOUNT_AMOUNT, ADD_DISC_RATE, RECORD_MODIFY_DATE) VALUES
    (1, 1, 1, 'BOLT-M6',  'Hex bolt M6 x 30, box of 100', 100,   3.50,  350.00,  70.00, 'T1', '5000', NULL, NULL, NULL, '2025-02-20 10:00:00'),
    (2, 2, 1, 'DESK-120', 'Office desk 1200mm',            10,  95.50,  955.00, 191.00, 'T1', '5000', NULL, NULL, NULL, '2025-06-08 12:00:00'),
    (3, 2, 2, 'CHAIR-OAK', 'Oak dining chair',             15,  41.36,  620.42, 124.08, 'T1', '5000', NULL, NULL, NULL, '2025-06-08 12:00:00'),
    (4, 3, 1, 'LAMP-LED', 'LED desk lamp',                 10,  11.75,  117.50,  23.50, 'T1', '5000', NULL, NULL, NULL, '2025-06-09 09:30:00');

-- Invoices and credit notes. 1004 is a credit note; 1005 is deleted (lately, so a delta meets it).
INSERT INTO INVOICE (INVOICE_NUMBER, INVOICE_TYPE_CODE, POSTED_CODE, ACCOUNT_REF, INVOICE_DATE, DUE_DATE, NET_AMOUNT, TAX_AMOUNT, GROSS_AMOUNT,
        CARRIAGE_NET, CARRIAGE_NOMINAL_CODE, PAID_AMOUNT, OUTSTANDING_AMOUNT, BILLING_NAME, BILLING_ADDRESS_1, BILLING_ADDRESS_2,
        BILLING_ADDRESS_3, BILLING_ADDRESS_4, BILLING_ADDRESS_5, DELIVERY_NAME, DELIVERY_ADDRESS_1, DELIVERY_ADDRESS_2,
        DELIVERY_ADDRESS_3, DELIVERY_ADDRESS_4, DELIVERY_POSTCODE, CUSTOMER_ORDER_NUMBER, ORDER_NUMBER, REFERENCE, NOTES,
        EORI_NUMBER, FINANCE_REFERENCE, RECORD_MODIFY_DATE, RECORD_DELETED) VALUES
    (1001, 1, 1, 'ABS001', '2025-03-12', '2025-04-11', 1042.00, 208.40, 1250.40,
        12.00, '4905', 450.00, 800.40, 'Abbey Supplies Ltd', '12 Abbey Road', 'Eastfield',
        'Peterborough', 'Cambs', 'PE1 4XY', 'Abbey Warehouse', 'Unit 9', 'Fengate',
        'Peterborough', 'Cambs', 'PE1 5XG', 'PO-7781', 'WEB-1001', 'INV-ABS-1', 'Deliver to goods-in',
        'GB987654321000', 'FIN-1001', '2025-03-12 10:00:00', 0),
    (1002, 1, 1, 'CAS003', '2024-12-20', '2025-01-19', 265.00, 53.00, 318.00,
        0, NULL, 318.00, 0, 'Castle Office Furniture', NULL, NULL,
        NULL, NULL, NULL, NULL, NULL, NULL,
        NULL, NULL, NULL, NULL, NULL, NULL, NULL,
        NULL, NULL, '2024-12-20 17:40:00', 0),
    (1003, 1, 1, 'O''NEIL', '2025-05-05', '2025-06-04', 83.33, 16.66, 99.99,
        0, NULL, 0, 99.99, 'O''Neil & Sons', NULL, NULL,
        NULL, NULL, NULL, NULL, NULL, NULL,
        NULL, NULL, NULL, NULL, 'WEB-1003', NULL, NULL,
        NULL, NULL, '2025-06-02 08:00:00', 0),
    (1004, 2, 1, 'ABS001', '2025-06-20', NULL, 20.00, 4.00, 24.00,
        0, NULL, 24.00, 0, 'Abbey Supplies Ltd', NULL, NULL,
        NULL, NULL, NULL, NULL, NULL, NULL,
        NULL, NULL, NULL, NULL, NULL, 'Credit 1001A', 'Damaged lamp',
        NULL, NULL, '2025-06-20 14:30:00', 0),
    (1005, 1, 0, 'BRI002', '2025-06-14', '2025-07-14', 89.00, 17.80, 106.80,
        0, NULL, 0, 106.80, 'Bright Interiors', NULL, NULL,
        NULL, NULL, NULL, NULL, NULL, NULL,
        NULL, NULL, NULL, NULL, NULL, NULL, NULL,
        NULL, NULL, '2025-06-15 09:00:00', 1);

INSERT INTO INVOICE_ITEM (ITEM_ID, INVOICE_NUMBER, ITEM_NUMBER, STOCK_CODE, DESCRIPTION, TEXT, COMMENT_1, COMMENT_2, QUANTITY, UNIT_PRICE, NET_AMOUNT, TAX_AMOUNT, TAX_CODE, NOMINAL_CODE, FULL_NET, DISCOUNT_AMOUNT, ADD_DISC_RATE, RECORD_MODIFY_DATE) VALUES
    (1, 1001, 1, 'DESK-120',  'Office desk 1200mm', 'Assembled on site', 'Two-person lift', NULL, 5, 179.99, 877.45, 175.49, 'T1', '4000', 899.95, 22.50, 2.5, '2025-03-12 10:00:00'),
    (2, 1001, 2, 'BOLT-M6',   'Hex bolt M6 x 30',   NULL, NULL, NULL,                     20,   8.50, 164.55,  32.91, 'T1', '4000', 170.00,  5.45, NULL, '2025-03-12 10:00:00'),
    (3, 1002, 1, 'CHAIR-OAK', 'Oak dining chair',   NULL, NULL, NULL,                      3,  88.33, 265.00,  53.00, 'T1', '4000', NULL,   NULL, NULL, '2024-12-20 17:40:00'),
    (4, 1003, 1, 'BOLT-M6',   'Hex bolt M6 x 30',   'Boxed', 'Leave at door', 'Ring first', 10,   8.333, 83.33,  16.66, 'T1', '4000', NULL,   NULL, NULL, '2025-06-02 08:00:00'),
    (5, 1004, 1, 'LAMP-LED',  'LED desk lamp',      'Returned damaged', NULL, NULL,        1,  20.00,  20.00,   4.00, 'T1', '4000', NULL,   NULL, NULL, '2025-06-20 14:30:00'),
    (6, 1005, 1, 'CHAIR-OAK', 'Oak dining chair',   NULL, NULL, NULL,                      1,  89.00,  89.00,  17.80, 'T1', '4000', NULL,   NULL, NULL, '2025-06-15 09:00:00');

-- Bills of materials. DESK-SET is also a sub-assembly of OFFICE-PACK, whose bolt line changed lately.
INSERT INTO STOCK_COMP (COMP_ID, ASSEMBLY_CODE, ASSEMBLY_LEVEL, LEVEL, INDENT, SORT_ORDER, COMPONENT_CODE, QUANTITY, RECORD_MODIFY_DATE) VALUES
    (1, 'DESK-SET',    1, 1, 0, 1, 'DESK-120',  1, '2025-03-01 10:00:00'),
    (2, 'DESK-SET',    1, 1, 0, 2, 'CHAIR-OAK', 2, '2025-03-01 10:00:00'),
    (3, 'DESK-SET',    1, 1, 0, 3, 'LAMP-LED',  1, '2025-03-01 10:00:00'),
    (4, 'OFFICE-PACK', 0, 1, 0, 1, 'DESK-SET',  1, '2025-03-01 10:05:00'),
    (5, 'OFFICE-PACK', 0, 2, 1, 2, 'DESK-120',  1, '2025-03-01 10:05:00'),
    (6, 'OFFICE-PACK', 0, 2, 1, 3, 'CHAIR-OAK', 2, '2025-03-01 10:05:00'),
    (7, 'OFFICE-PACK', 0, 1, 0, 4, 'BOLT-M6',   3, '2025-06-12 14:00:00');

-- Delivery addresses. Sales address 4 and purchase address 2 are deleted.
INSERT INTO SALES_DEL_ADDR (ADDRESS_REF, ACCOUNT_REF, DESCRIPTION, NAME, ADDRESS_1, ADDRESS_2, ADDRESS_3, ADDRESS_4, ADDRESS_5, CONTACT_NAME, TELEPHONE, EMAIL, IS_DEFAULT, RECORD_MODIFY_DATE, RECORD_DELETED) VALUES
    (1, 'ABS001', 'Warehouse',   'Abbey Warehouse',  'Unit 9', 'Fengate', 'Peterborough', 'Cambs', 'PE1 5XG', 'Stores', '01733 555102', 'stores@abbey.example', 1, '2025-03-01 09:00:00', 0),
    (2, 'ABS001', 'Head office', 'Abbey Supplies',   '12 Abbey Road', 'Eastfield', 'Peterborough', 'Cambs', 'PE1 4XY', 'Jane Abbey', '01733 555100', NULL, 0, '2025-06-03 11:00:00', 0),
    (3, 'CAS003', 'Showroom',    'Castle Showroom',  '1 Castle St', NULL, 'Norwich', 'Norfolk', 'NR1 3JU', NULL, NULL, NULL, 1, '2024-12-01 10:00:00', 0),
    (4, 'BRI002', 'Old unit',    'Bright Old Unit',  '5 Old Lane', NULL, 'Leicester', NULL, 'LE1 1AA', NULL, NULL, NULL, 0, '2025-06-04 10:00:00', 1);

INSERT INTO PURCHASE_DEL_ADDR (ADDRESS_REF, ACCOUNT_REF, DESCRIPTION, NAME, ADDRESS_1, ADDRESS_2, ADDRESS_3, ADDRESS_4, ADDRESS_5, CONTACT_NAME, TELEPHONE, EMAIL, IS_DEFAULT, RECORD_MODIFY_DATE, RECORD_DELETED) VALUES
    (1, 'TIM002', 'Our yard',   'Demo Trading Yard', 'Unit 4 Riverside Park', 'Mill Lane', 'Northampton', 'Northants', 'NN1 2AB', 'Goods in', '01604 555011', NULL, 1, '2025-06-10 15:30:00', 0),
    (2, 'FAS001', 'Old store',  'Demo Old Store',    '3 Station Rd', NULL, 'Northampton', NULL, 'NN1 9ZZ', NULL, NULL, NULL, 0, '2025-01-10 10:00:00', 1);

INSERT INTO CUSTOMER_PRICE (PRICE_ID, ACCOUNT_REF, STOCK_CODE, PRICE, DISCOUNT_RATE, RECORD_MODIFY_DATE) VALUES
    (1, 'ABS001', 'BOLT-M6',   7.95, 0,   '2025-02-01 09:00:00'),
    (2, 'ABS001', 'DESK-120', 169.00, 0,   '2025-06-05 09:00:00'),
    (3, 'BRI002', 'CHAIR-OAK', 85.00, 2.5, '2025-04-11 15:00:00');

INSERT INTO STOCK_DISCOUNT (DISCOUNT_ID, STOCK_CODE, LEVEL, QUANTITY, DISCOUNT_RATE, RECORD_MODIFY_DATE) VALUES
    (1, 'BOLT-M6',  1, 10, 5.0,  '2025-01-14 08:30:00'),
    (2, 'BOLT-M6',  2, 50, 10.0, '2025-01-14 08:30:00'),
    (3, 'LAMP-LED', 1, 20, 7.5,  '2024-11-30 14:20:00');

INSERT INTO DISCOUNT_SETTINGS (SETTINGS_ID, QUANTITY_DISCOUNTS, INVOICE_DISCOUNTS, DISCOUNT_DECIMALS, RECORD_MODIFY_DATE) VALUES
    (1, 1, 0, 2, '2025-04-02 09:00:00');

INSERT INTO CUSTOM_ALERT (ALERT_ID, TYPE, REFERENCE, MESSAGE, RECORD_MODIFY_DATE) VALUES
    (1, 0, 'ABS001',   'Check the credit limit before despatch', '2025-03-01 09:00:00'),
    (2, 2, 'DESK-120', 'Two-person lift',                        '2025-03-01 09:00:00'),
    (3, 2, 'LAMP-LED', 'Fragile: pack with care',                '2025-03-02 09:00:00');
