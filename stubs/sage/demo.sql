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

INSERT INTO STOCK (STOCK_CODE, DESCRIPTION, SALES_PRICE, QTY_IN_STOCK, RECORD_MODIFY_DATE, RECORD_DELETED) VALUES
    ('BOLT-M6',   'Hex bolt M6 x 30, box of 100', 8.50,  240, '2025-01-14 08:30:00', 0),
    ('CHAIR-OAK', 'Oak dining chair',             89.00,  12, '2025-05-02 16:45:10', 0),
    ('DESK-120',  'Office desk 1200mm',          179.99,   5, '2025-06-18 11:05:00', 0),
    ('LAMP-LED',  'LED desk lamp',                24.95,  60, '2024-11-30 14:20:00', 0),
    ('OLD-TABLE', 'Pine table (discontinued)',    45.00,   0, '2024-02-01 10:00:00', 1);

INSERT INTO SALES_LEDGER (ACCOUNT_REF, NAME, CONTACT_NAME, EMAIL, BALANCE, CREDIT_LIMIT, RECORD_MODIFY_DATE, RECORD_DELETED) VALUES
    ('ABS001', 'Abbey Supplies Ltd',      'Jane Abbey',   'jane@abbey.example',    1250.40, 5000, '2025-03-12 10:00:00', 0),
    ('BRI002', 'Bright Interiors',        'Tom Bright',   'tom@bright.example',       0.00, 2500, '2025-06-01 09:15:30', 0),
    ('CAS003', 'Castle Office Furniture', 'Amy Castle',   'amy@castle.example',     318.00, 3000, '2024-12-20 17:40:00', 0),
    ('O''NEIL', 'O''Neil & Sons',          'Pat O''Neil',  'pat@oneil.example',       99.99, 1000, '2025-05-05 08:00:00', 0),
    ('ZED999', 'Zed Closed Account',      NULL,           NULL,                       0.00,    0, '2023-09-09 09:09:09', 1);

INSERT INTO PURCHASE_LEDGER (ACCOUNT_REF, NAME, CONTACT_NAME, EMAIL, BALANCE, RECORD_MODIFY_DATE, RECORD_DELETED) VALUES
    ('FAS001', 'Fastenings Direct',   'Ian Fast',   'sales@fastenings.example', 420.00, '2025-02-27 12:00:00', 0),
    ('TIM002', 'Timber Wholesale Ltd', 'Rob Timber', 'orders@timber.example',    1890.50, '2025-06-10 15:30:00', 0),
    ('LIG003', 'Lighting World',      NULL,         NULL,                          0.00, '2024-08-08 08:08:08', 0);

INSERT INTO NOMINAL_LEDGER (ACCOUNT_REF, NAME, BALANCE, RECORD_MODIFY_DATE, RECORD_DELETED) VALUES
    ('1100', 'Debtors Control Account',   1668.39, '2025-06-01 09:15:30', 0),
    ('1200', 'Bank Current Account',      8840.25, '2025-06-10 15:30:00', 0),
    ('2100', 'Creditors Control Account', -2310.50, '2025-06-10 15:30:00', 0),
    ('2200', 'Sales Tax Control Account', -412.10, '2025-05-05 08:00:00', 0),
    ('3200', 'Profit and Loss Account',       0.00, '2025-04-01 00:00:00', 0),
    ('4000', 'Sales Type A',              -9120.00, '2025-06-01 09:15:30', 0),
    ('5000', 'Materials Purchased',        4230.00, '2025-06-10 15:30:00', 0);

INSERT INTO AUDIT_HEADER (TRAN_NUMBER, TYPE, ACCOUNT_REF, BANK_CODE, DATE, DETAILS, NET_AMOUNT, TAX_AMOUNT, GROSS_AMOUNT, RECORD_MODIFY_DATE, DELETED_FLAG) VALUES
    (1, 'SI', 'ABS001', '1200', '2025-03-12', 'Invoice 1001',          1042.00, 208.40, 1250.40, '2025-03-12 10:00:00', 0),
    (2, 'PI', 'FAS001', '1200', '2025-02-27', 'Bolts restock',          350.00,  70.00,  420.00, '2025-02-27 12:00:00', 0),
    (3, 'SI', 'CAS003', '1200', '2024-12-20', 'Invoice 1002',           265.00,  53.00,  318.00, '2024-12-20 17:40:00', 0),
    (4, 'SR', 'BRI002', '1200', '2025-06-01', 'Payment received',       450.00,   0.00,  450.00, '2025-06-01 09:15:30', 0),
    (5, 'PI', 'TIM002', '1200', '2025-06-10', 'Oak boards',            1575.42, 315.08, 1890.50, '2025-06-10 15:30:00', 0),
    (6, 'JD', '5000',   NULL,   '2025-04-01', 'Opening stock journal',  100.00,   0.00,  100.00, '2025-04-01 00:00:00', 1),
    (7, 'SI', 'O''NEIL', '1200', '2025-05-05', 'Invoice 1003',            83.33,  16.66,   99.99, '2025-05-05 08:00:00', 0);
