-- Stand-in for the accounting package's company database: the reference and enquiry tables.
-- make-company.sh loads this after schema.sql and demo.sql. The connector reads each table whole
-- over the ODBC DSN (SageSdoService.Reference.cs); the rows here are input for local runs and
-- tests, not answers.
--
-- Conventions as in schema.sql: names upper case, DATE ('yyyy-MM-dd'), TIMESTAMP
-- ('yyyy-MM-dd HH:mm:ss'), amounts DOUBLE, flags INTEGER 0/1. Where a connector model mirrors a
-- table, the columns are its JSON names upper-cased. RECORD_DELETED (DELETED_FLAG on the audit
-- history) = 1 marks a row the package has deleted: the reads leave it out, and each table that
-- has the flag carries one such row. RECORD_MODIFY_DATE is there where the sync sentinel
-- (SyncSentinel.cs) watches the table.

-- ---------------------------------------------------------------------------------------------
-- Tax codes (tax_codes). The sentinel counts it with no modify column.
-- ---------------------------------------------------------------------------------------------
CREATE TABLE TAX_CODE (
    TAX_CODE_ID                 INTEGER NOT NULL PRIMARY KEY,
    TAX_CODE                    VARCHAR(4) NOT NULL,
    DESCRIPTION                 VARCHAR(60),
    TAX_RATE                    DOUBLE DEFAULT 0,
    VAT_INCLUDE                 INTEGER NOT NULL DEFAULT 0,
    EURO_SALES                  INTEGER NOT NULL DEFAULT 0,
    EURO_PURCHASE               INTEGER NOT NULL DEFAULT 0,
    IS_REVERSE_CHARGE           INTEGER NOT NULL DEFAULT 0
);

INSERT INTO TAX_CODE VALUES
    (0,  'T0',  'Zero rated',                    0,    1, 0, 0, 0),
    (1,  'T1',  'Standard rate',                20,    1, 0, 0, 0),
    (2,  'T2',  'Exempt',                        0,    0, 0, 0, 0),
    (4,  'T4',  'Sales to EC customers',         0,    1, 1, 0, 0),
    (5,  'T5',  'Reduced rate',                  5,    1, 0, 0, 0),
    (9,  'T9',  'Outside the scope of VAT',      0,    0, 0, 0, 0),
    (20, 'T20', 'Reverse charge, construction', 20,    1, 0, 0, 1);

-- ---------------------------------------------------------------------------------------------
-- Currencies (currencies). NUMBER 1 is the base currency.
-- ---------------------------------------------------------------------------------------------
CREATE TABLE CURRENCY (
    NUMBER                      INTEGER NOT NULL PRIMARY KEY,
    CODE                        VARCHAR(3),
    SYMBOL                      VARCHAR(4),
    NAME                        VARCHAR(30),
    RATE                        DOUBLE,
    BASE_CURRENCY               INTEGER NOT NULL DEFAULT 0,
    EMU_MEMBER                  INTEGER NOT NULL DEFAULT 0,
    RECORD_MODIFY_DATE          TIMESTAMP
);

INSERT INTO CURRENCY VALUES
    (1, 'GBP', '£', 'Pound Sterling', 1,      1, 0, '2024-01-01 00:00:00'),
    (2, 'EUR', '€', 'Euro',           1.1675, 0, 1, '2025-06-02 09:00:00'),
    (3, 'USD', '$', 'US Dollar',      1.2710, 0, 0, '2025-06-02 09:00:00'),
    (4, 'CHF', 'Fr', 'Swiss Franc',   NULL,   0, 0, '2024-01-01 00:00:00');

-- ---------------------------------------------------------------------------------------------
-- Departments (departments) and funds (funds), each keyed by its number.
-- ---------------------------------------------------------------------------------------------
CREATE TABLE DEPARTMENT (
    NUMBER                      INTEGER NOT NULL PRIMARY KEY,
    NAME                        VARCHAR(30),
    REFERENCE                   VARCHAR(10),
    RECORD_MODIFY_DATE          TIMESTAMP
);

INSERT INTO DEPARTMENT VALUES
    (0, 'Default',    '',      '2024-01-01 00:00:00'),
    (1, 'Showroom',   'SHOW',  '2025-02-10 10:00:00'),
    (2, 'Workshop',   'WORK',  '2025-02-10 10:00:00'),
    (3, 'Office',     'OFF',   '2025-02-10 10:00:00');

CREATE TABLE FUND (
    NUMBER                      INTEGER NOT NULL PRIMARY KEY,
    NAME                        VARCHAR(30)
);

INSERT INTO FUND VALUES
    (1, 'General fund'),
    (2, 'Building fund');

-- ---------------------------------------------------------------------------------------------
-- Countries (country_codes).
-- ---------------------------------------------------------------------------------------------
CREATE TABLE COUNTRY_CODE (
    CODE                        VARCHAR(2) NOT NULL PRIMARY KEY,
    NAME                        VARCHAR(40),
    EU_MEMBER                   INTEGER NOT NULL DEFAULT 0,
    CODE_COMBINED               VARCHAR(45),
    CODE_CONVERTED              VARCHAR(2),
    RECORD_MODIFY_DATE          TIMESTAMP
);

INSERT INTO COUNTRY_CODE VALUES
    ('DE', 'Germany',        1, 'DE - Germany',        'DE', '2024-01-01 00:00:00'),
    ('FR', 'France',         1, 'FR - France',         'FR', '2024-01-01 00:00:00'),
    ('GB', 'United Kingdom', 0, 'GB - United Kingdom', 'GB', '2024-01-01 00:00:00'),
    ('GR', 'Greece',         1, 'GR - Greece',         'EL', '2024-01-01 00:00:00'),
    ('US', 'United States',  0, 'US - United States',  'US', '2024-01-01 00:00:00');

-- ---------------------------------------------------------------------------------------------
-- The chart of accounts layouts: CHART_LIST names each chart, CATEGORY (chart_categories) holds
-- its categories with their nominal ranges (LOW/HIGH are text), CHART_TITLE their titles.
-- ---------------------------------------------------------------------------------------------
CREATE TABLE CHART_LIST (
    CHART                       INTEGER NOT NULL PRIMARY KEY,
    NAME                        VARCHAR(40),
    RECORD_MODIFY_DATE          TIMESTAMP
);

INSERT INTO CHART_LIST VALUES
    (1, 'Default layout of accounts', '2024-01-01 00:00:00'),
    (2, 'Management accounts',        '2025-03-01 12:00:00');

CREATE TABLE CATEGORY (
    CHART                       INTEGER NOT NULL,
    CATEGORY                    INTEGER NOT NULL,
    NAME                        VARCHAR(40),
    SORT_ORDER                  INTEGER DEFAULT 0,
    FLAG_ASSET_LIABILITY        INTEGER NOT NULL DEFAULT 0,
    LOW                         VARCHAR(8),
    HIGH                        VARCHAR(8),
    RECORD_MODIFY_DATE          TIMESTAMP,
    PRIMARY KEY (CHART, CATEGORY)
);

INSERT INTO CATEGORY VALUES
    (1, 1, 'Sales',           1, 0, '4000', '4999', '2024-01-01 00:00:00'),
    (1, 2, 'Purchases',       2, 0, '5000', '5999', '2024-01-01 00:00:00'),
    (1, 3, 'Current Assets',  3, 1, '1000', '1999', '2024-01-01 00:00:00'),
    (1, 4, 'Liabilities',     4, 1, '2000', '2999', '2024-01-01 00:00:00'),
    (2, 1, 'Turnover',        1, 0, '4000', '4999', '2025-03-01 12:00:00');

CREATE TABLE CHART_TITLE (
    CHART                       INTEGER NOT NULL,
    CATEGORY                    INTEGER NOT NULL,
    TITLE                       VARCHAR(40),
    PRIMARY KEY (CHART, CATEGORY)
);

INSERT INTO CHART_TITLE VALUES
    (1, 1, 'Income'),
    (1, 2, 'Direct Expenses'),
    (1, 3, 'Assets'),
    (1, 4, 'Liabilities'),
    (2, 1, 'Income');

-- ---------------------------------------------------------------------------------------------
-- Projects (projects) and their cost codes (project_cost_codes).
-- ---------------------------------------------------------------------------------------------
CREATE TABLE PROJECT (
    PROJECT_ID                  INTEGER NOT NULL PRIMARY KEY,
    REFERENCE                   VARCHAR(20),
    NAME                        VARCHAR(60),
    DESCRIPTION                 VARCHAR(255),
    CUSTOMER_REF                VARCHAR(8),
    ORDER_NUMBER                VARCHAR(20),
    STATUS_ID                   INTEGER DEFAULT 0,
    CONTACT_NAME                VARCHAR(30),
    TELEPHONE                   VARCHAR(30),
    EMAIL                       VARCHAR(255),
    FAX                         VARCHAR(30),
    ADDRESS_1                   VARCHAR(60),
    ADDRESS_2                   VARCHAR(60),
    ADDRESS_3                   VARCHAR(60),
    ADDRESS_4                   VARCHAR(60),
    ADDRESS_5                   VARCHAR(60),
    COUNTRY_CODE                VARCHAR(2),
    START_DATE                  DATE,
    END_DATE                    DATE,
    TOTAL_BUDGET                DOUBLE DEFAULT 0,
    TOTAL_COST                  DOUBLE DEFAULT 0,
    TOTAL_BILLED                DOUBLE DEFAULT 0,
    BILLED_NET                  DOUBLE DEFAULT 0,
    BILLED_TAX                  DOUBLE DEFAULT 0,
    COMMITTED_COST              DOUBLE DEFAULT 0,
    PRICE_QUOTED                DOUBLE DEFAULT 0,
    PROFIT_TO_DATE              DOUBLE DEFAULT 0,
    VARIANCE                    DOUBLE DEFAULT 0,
    OUTSTANDING_TO_BILL         DOUBLE DEFAULT 0,
    PARENT_PROJECT_NO           INTEGER DEFAULT 0,
    ANALYSIS_1                  VARCHAR(60),
    ANALYSIS_2                  VARCHAR(60),
    ANALYSIS_3                  VARCHAR(60),
    LAST_BILLED_DATE            DATE,
    LAST_COST_DATE              DATE,
    RECORD_MODIFY_DATE          TIMESTAMP,
    RECORD_DELETED              INTEGER NOT NULL DEFAULT 0
);

INSERT INTO PROJECT VALUES
    (1, 'SHOWROOM-25', 'Showroom refit', 'New oak display units for the showroom', 'ABS001', 'PO-7781', 2,
     'Jane Abbey', '01604 555011', 'jane@abbey.example', '', 'Unit 9 High Street', 'Kettering', 'Northants',
     '', 'NN16 0AA', 'GB', '2025-04-07', '2025-09-30',
     12000, 4230, 5000, 4166.67, 833.33, 1500, 14500, 770, -230, 9500,
     0, 'Retail', 'Oak', '', '2025-06-01', '2025-06-10', '2025-06-10 15:30:00', 0),
    (2, 'SHOWROOM-25-A', 'Showroom lighting', NULL, 'ABS001', NULL, 1,
     NULL, NULL, NULL, NULL, NULL, NULL, NULL,
     NULL, NULL, 'GB', '2025-05-01', NULL,
     2500, 0, 0, 0, 0, 0, 0, 0, 0, 0,
     1, '', '', '', NULL, NULL, '2025-05-01 09:00:00', 0),
    (3, 'OLD-JOB', 'Cancelled fit-out', NULL, 'CAS003', NULL, 4,
     NULL, NULL, NULL, NULL, NULL, NULL, NULL,
     NULL, NULL, 'GB', '2024-01-10', '2024-02-01',
     0, 0, 0, 0, 0, 0, 0, 0, 0, 0,
     0, '', '', '', NULL, NULL, '2024-02-01 08:00:00', 1);

CREATE TABLE PROJECT_COST_CODE (
    COST_CODE_ID                INTEGER NOT NULL PRIMARY KEY,
    REFERENCE                   VARCHAR(8),
    DESCRIPTION                 VARCHAR(60),
    COST_TYPE_ID                INTEGER DEFAULT 0
);

INSERT INTO PROJECT_COST_CODE VALUES
    (1, 'LAB1', 'Labour',    1),
    (2, 'MAT1', 'Materials', 2),
    (3, 'OVH1', 'Overheads', 3);

-- ---------------------------------------------------------------------------------------------
-- Fixed assets (fixed_assets) and their categories (fixed_asset_cats). DEPT_NUMBER points at
-- DEPARTMENT; the read gives that department's name as dept_name.
-- ---------------------------------------------------------------------------------------------
CREATE TABLE FIXED_ASSET (
    ASSET_REF                   VARCHAR(10) NOT NULL PRIMARY KEY,
    ASSET_CAT                   INTEGER DEFAULT 0,
    COST_PRICE                  DOUBLE DEFAULT 0,
    NET_BOOK                    DOUBLE DEFAULT 0,
    DEP_RATE                    DOUBLE DEFAULT 0,
    DEP_METHOD_CODE             INTEGER DEFAULT 0,
    DEP_METHOD                  VARCHAR(20),
    DEP_TO_DATE                 DOUBLE DEFAULT 0,
    DEP_LAST                    DATE,
    DEP_NEXT                    DATE,
    PURCHASE_DATE               DATE,
    PURCHASE_REF                VARCHAR(30),
    DEPT_NUMBER                 INTEGER DEFAULT 0,
    POST_DATE                   DATE,
    SERIAL_NUMBER               VARCHAR(30),
    DETAILS_1                   VARCHAR(60),
    DETAILS_2                   VARCHAR(60),
    DETAILS_3                   VARCHAR(60),
    EMPLOYEE                    VARCHAR(30),
    BAL_SHEET_NOM_CODE          VARCHAR(8),
    PROFIT_LOSS_NOM_CODE        VARCHAR(8),
    RECORD_MODIFY_DATE          TIMESTAMP,
    RECORD_DELETED              INTEGER NOT NULL DEFAULT 0
);

INSERT INTO FIXED_ASSET VALUES
    ('VAN01', 1, 18500, 13875, 25, 2, 'Reducing balance', 4625, '2025-03-31', '2025-04-30', '2024-04-15',
     'INV-55120', 2, '2024-04-30', 'WF0XXXGCDX1234567', 'Transit van', 'Registered NN24 ABC', '', 'Rob Timber',
     '0050', '8000', '2025-03-31 18:00:00', 0),
    ('PC-007', 2, 1299, 866, 33.33, 1, 'Straight line', 433, '2025-03-31', '2025-04-30', '2024-09-02',
     'INV-88213', 3, '2024-09-30', 'SN-4471', 'Office computer', '', '', 'Amy Castle',
     '0030', '8001', '2025-03-31 18:00:00', 0),
    ('SAW-OLD', 3, 2400, 0, 20, 1, 'Straight line', 2400, '2023-03-31', NULL, '2018-06-01',
     NULL, 2, '2018-06-30', NULL, 'Panel saw (sold)', '', '', NULL,
     '0020', '8002', '2023-04-02 10:00:00', 1);

CREATE TABLE FIXED_ASSET_CAT (
    NUMBER                      INTEGER NOT NULL PRIMARY KEY,
    NAME                        VARCHAR(30)
);

INSERT INTO FIXED_ASSET_CAT VALUES
    (1, 'Motor vehicles'),
    (2, 'Office equipment'),
    (3, 'Plant and machinery');

-- ---------------------------------------------------------------------------------------------
-- The VAT report tables the package's report engine fills (SageReportScratch.cs): the return's
-- boxes (VAT_RETURN), the transactions behind them (VAT_DETAILS) and the per-box totals by kind
-- (VAT_SUMMARY), and the same totals kept for the real-time return (RTD_SUMMARY).
-- ---------------------------------------------------------------------------------------------
CREATE TABLE VAT_RETURN (
    VAT_BOX                     INTEGER NOT NULL PRIMARY KEY,
    VAT_BOX_NAME                VARCHAR(60),
    AMOUNT                      DOUBLE DEFAULT 0,
    COUNT_ALL                   INTEGER DEFAULT 0,
    COUNT_EARLIER               INTEGER DEFAULT 0,
    COUNT_RECON                 INTEGER DEFAULT 0,
    COUNT_UNRECON               INTEGER DEFAULT 0
);

INSERT INTO VAT_RETURN VALUES
    (1, 'VAT due on sales',           278.06, 3, 0, 2, 1),
    (4, 'VAT reclaimed on purchases', 385.08, 2, 0, 1, 1),
    (5, 'Net VAT to pay',            -107.02, 0, 0, 0, 0),
    (6, 'Total sales ex VAT',        1390.33, 3, 0, 2, 1),
    (7, 'Total purchases ex VAT',    1925.42, 2, 0, 1, 1);

CREATE TABLE VAT_DETAILS (
    TRANSACTION_ID              INTEGER NOT NULL,
    ACCOUNT                     VARCHAR(8),
    AMOUNT                      DOUBLE DEFAULT 0,
    DATE                        DATE,
    DETAILS                     VARCHAR(60),
    NOMINAL                     VARCHAR(8),
    REF                         VARCHAR(30),
    TAX_CODE                    VARCHAR(4),
    TRANSACTION_TYPE            VARCHAR(2),
    VAT_BOX                     INTEGER NOT NULL,
    VAT_BOX_NAME                VARCHAR(60),
    VAT_FLAG_CODE               INTEGER DEFAULT 0,
    VAT_TRAN_NAME               VARCHAR(30)
);

INSERT INTO VAT_DETAILS VALUES
    (1, 'ABS001', 208.40, '2025-03-12', 'Invoice 1001',  '4000', '1001', 'T1', 'SI', 1, 'VAT due on sales',           1, 'Reconciled'),
    (7, 'O''NEIL', 16.66, '2025-05-05', 'Invoice 1003',  '4000', '1003', 'T1', 'SI', 1, 'VAT due on sales',           0, 'Unreconciled'),
    (5, 'TIM002', 315.08, '2025-06-10', 'Oak boards',    '5000', 'TW-88', 'T1', 'PI', 4, 'VAT reclaimed on purchases', 0, 'Unreconciled');

CREATE TABLE VAT_SUMMARY (
    VAT_BOX                     INTEGER NOT NULL,
    TAX_CODE                    VARCHAR(4) NOT NULL,
    VAT_BOX_NAME                VARCHAR(60),
    AMOUNT_BANK                 DOUBLE DEFAULT 0,
    AMOUNT_CREDIT               DOUBLE DEFAULT 0,
    AMOUNT_DISCOUNT             DOUBLE DEFAULT 0,
    AMOUNT_INVOICE              DOUBLE DEFAULT 0,
    AMOUNT_JOURNAL              DOUBLE DEFAULT 0,
    AMOUNT_REFUND               DOUBLE DEFAULT 0,
    AMOUNT_REVALUATION          DOUBLE DEFAULT 0,
    PRIMARY KEY (VAT_BOX, TAX_CODE)
);

INSERT INTO VAT_SUMMARY VALUES
    (1, 'T1', 'VAT due on sales',           0, 0, 0, 278.06, 0, 0, 0),
    (4, 'T1', 'VAT reclaimed on purchases', 0, 0, 0, 385.08, 0, 0, 0),
    (6, 'T1', 'Total sales ex VAT',       450, 0, 0, 1390.33, 0, 0, 0);

CREATE TABLE RTD_SUMMARY (
    VAT_BOX                     INTEGER NOT NULL,
    TAX_CODE                    VARCHAR(4) NOT NULL,
    VAT_BOX_NAME                VARCHAR(60),
    AMOUNT_BANK                 DOUBLE DEFAULT 0,
    AMOUNT_CREDIT               DOUBLE DEFAULT 0,
    AMOUNT_DISCOUNT             DOUBLE DEFAULT 0,
    AMOUNT_INVOICE              DOUBLE DEFAULT 0,
    AMOUNT_JOURNAL              DOUBLE DEFAULT 0,
    AMOUNT_REFUND               DOUBLE DEFAULT 0,
    AMOUNT_REVALUATION          DOUBLE DEFAULT 0,
    AMOUNT_ADJUSTMENT           DOUBLE DEFAULT 0,
    PRIMARY KEY (VAT_BOX, TAX_CODE)
);

INSERT INTO RTD_SUMMARY VALUES
    (1, 'T1', 'VAT due on sales',           0, 0, 0, 278.06, 0, 0, 0, 0),
    (4, 'T1', 'VAT reclaimed on purchases', 0, 0, 0, 385.08, 0, 0, 0, -1.50);

-- ---------------------------------------------------------------------------------------------
-- Intrastat declarations (intrastat).
-- ---------------------------------------------------------------------------------------------
CREATE TABLE INTRASTAT (
    STOCK_CODE                  VARCHAR(30),
    ACCOUNT_REF                 VARCHAR(8),
    COMMODITY_CODE              VARCHAR(10),
    COUNTRY_CODE                VARCHAR(2),
    COUNTRY_OF_ORIGIN           VARCHAR(2),
    DESCRIPTION                 VARCHAR(60),
    ORDER_NUMBER                VARCHAR(20),
    VAT_NUMBER                  VARCHAR(20),
    TRANSPORT                   VARCHAR(2),
    UNIT                        VARCHAR(10),
    DATE                        DATE,
    GOODS_VALUE                 DOUBLE DEFAULT 0,
    NET_MASS                    DOUBLE DEFAULT 0,
    NOTC                        VARCHAR(3),
    QUANTITY                    DOUBLE DEFAULT 0,
    DELIVERY_TERMS              VARCHAR(3),
    QTY_ORDERED                 DOUBLE DEFAULT 0,
    QTY_DELIVERED               DOUBLE DEFAULT 0,
    QTY_TO_CONFIRM              DOUBLE DEFAULT 0,
    DELIVERY_STATUS             VARCHAR(20)
);

INSERT INTO INTRASTAT VALUES
    ('CHAIR-OAK', 'ABS001', '94016100', 'FR', 'GB', 'Oak dining chair', '12', 'FR12345678901', '3', 'pcs',
     '2025-05-14', 534, 48.5, '11', 6, 'DAP', 6, 6, 0, 'Delivered'),
    ('LAMP-LED', 'BRI002', '94052040', 'DE', 'CN', 'LED desk lamp', '15', 'DE123456789', '3', 'pcs',
     '2025-06-03', 124.75, 4.2, '11', 5, 'EXW', 10, 5, 5, 'Part delivered');

-- ---------------------------------------------------------------------------------------------
-- Construction scheme subcontractor returns (cis_subcontractor_returns).
-- ---------------------------------------------------------------------------------------------
CREATE TABLE CIS_SUBCONTRACTOR_RETURN (
    RETURN_ID                   INTEGER NOT NULL,
    SUPPLIER_REFN               VARCHAR(8) NOT NULL,
    TRADING_NAME                VARCHAR(60),
    FIRST_NAME                  VARCHAR(30),
    LAST_NAME                   VARCHAR(30),
    MIDDLE_NAME                 VARCHAR(30),
    UNIQUE_TAX_REFERENCE        VARCHAR(10),
    NATIONAL_INSURANCE_NUMBER   VARCHAR(9),
    COMPANY_REGISTRATION_NUMBER VARCHAR(20),
    VERIFICATION_REFERENCE_NUMBER VARCHAR(20),
    TOTAL_PAYMENTS_MADE         DOUBLE DEFAULT 0,
    COST_OF_MATERIALS           DOUBLE DEFAULT 0,
    AMOUNT_DEDUCTED             DOUBLE DEFAULT 0,
    UNMATCHED_RATE              INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (RETURN_ID, SUPPLIER_REFN)
);

INSERT INTO CIS_SUBCONTRACTOR_RETURN VALUES
    (1, 'TIM002', 'Timber Wholesale Ltd', '', '', '', '1234567890', '', '07654321', 'V1234567890', 3200, 1200, 400, 0),
    (1, 'LIG003', 'Lighting World', 'Sam', 'Light', 'J', '9876543210', 'QQ123456C', '', 'V9876543210A', 800, 0, 240, 1);

-- ---------------------------------------------------------------------------------------------
-- Headers of the audit trail's history (audit_history_headers): the transactions kept after a
-- clear, with the header number they had.
-- ---------------------------------------------------------------------------------------------
CREATE TABLE AUDIT_HISTORY_HEADER (
    TRAN_NUMBER                 INTEGER NOT NULL PRIMARY KEY,
    TYPE                        VARCHAR(2) NOT NULL,
    ACCOUNT_REF                 VARCHAR(8),
    DATE                        DATE,
    DETAILS                     VARCHAR(60),
    BANK_CODE                   VARCHAR(8),
    NET_AMOUNT                  DOUBLE DEFAULT 0,
    TAX_AMOUNT                  DOUBLE DEFAULT 0,
    GROSS_AMOUNT                DOUBLE DEFAULT 0,
    HEADER_NUMBER               INTEGER DEFAULT 0,
    DELETED_FLAG                INTEGER NOT NULL DEFAULT 0
);

INSERT INTO AUDIT_HISTORY_HEADER VALUES
    (101, 'SI', 'ABS001', '2023-11-03', 'Invoice 0871', '1200', 500, 100, 600, 61, 0),
    (102, 'SR', 'ABS001', '2023-12-01', 'Payment 0871', '1200', 600, 0, 600, 62, 0),
    (103, 'JD', '5000',   '2023-12-31', 'Year-end journal', NULL, 75, 0, 75, 63, 1);

-- ---------------------------------------------------------------------------------------------
-- Suppliers' payee verification status (supplier_payment_infos).
-- ---------------------------------------------------------------------------------------------
CREATE TABLE SUPPLIER_PAYMENT_INFO (
    ACCOUNT_REF                 VARCHAR(8) NOT NULL PRIMARY KEY,
    PAYEE_STATUS                INTEGER DEFAULT 0,
    PAYEE_STATUS_DESCRIPTION    VARCHAR(40)
);

INSERT INTO SUPPLIER_PAYMENT_INFO VALUES
    ('FAS001', 1, 'Verified'),
    ('TIM002', 2, 'Name mismatch'),
    ('LIG003', 0, 'Not checked');

-- ---------------------------------------------------------------------------------------------
-- Contact history (contact_histories) and its lookups: outcomes, types and major types.
-- ---------------------------------------------------------------------------------------------
CREATE TABLE CONTACT_HISTORY (
    UNIQUE_ID                   INTEGER NOT NULL PRIMARY KEY,
    REFN                        VARCHAR(8),
    CONTACT                     VARCHAR(30),
    CONTACT_DATE                DATE,
    CONTACT_TYPE                INTEGER DEFAULT 0,
    MAJOR_TYPE                  INTEGER DEFAULT 0,
    SUBJECT                     VARCHAR(60),
    OUTCOME                     INTEGER DEFAULT 0,
    NOTES1                      VARCHAR(255),
    SAL_PUR                     VARCHAR(1),
    USERNAME                    VARCHAR(30),
    RECORD_DELETED              INTEGER NOT NULL DEFAULT 0
);

INSERT INTO CONTACT_HISTORY VALUES
    (1, 'ABS001', 'Jane Abbey', '2025-03-20', 1, 1, 'Chased invoice 1001', 2, 'Promised payment Friday', 'S', 'MANAGER', 0),
    (2, 'TIM002', 'Rob Timber', '2025-06-11', 2, 2, 'Oak board delivery', 1, 'Delivery confirmed', 'P', 'SYNC', 0),
    (3, 'ZED999', NULL,        '2023-09-09', 1, 1, 'Closing account', 1, NULL, 'S', 'MANAGER', 1);

CREATE TABLE CONTACT_HISTORY_OUTCOME (
    UNIQUE_ID                   INTEGER NOT NULL PRIMARY KEY,
    DESCRIPTION                 VARCHAR(60),
    OUTCOME_TYPE                INTEGER DEFAULT 0
);

INSERT INTO CONTACT_HISTORY_OUTCOME VALUES
    (1, 'Completed', 0),
    (2, 'Promise to pay', 1),
    (3, 'No answer', 2);

CREATE TABLE CONTACT_HISTORY_TYPE (
    UNIQUE_ID                   INTEGER NOT NULL PRIMARY KEY,
    DESCRIPTION                 VARCHAR(60)
);

INSERT INTO CONTACT_HISTORY_TYPE VALUES
    (1, 'Phone call'),
    (2, 'Email'),
    (3, 'Meeting');

CREATE TABLE CONTACT_HISTORY_MAJOR_TYPE (
    UNIQUE_ID                   INTEGER NOT NULL PRIMARY KEY,
    DESCRIPTION                 VARCHAR(60)
);

INSERT INTO CONTACT_HISTORY_MAJOR_TYPE VALUES
    (1, 'Credit control'),
    (2, 'General');

-- ---------------------------------------------------------------------------------------------
-- The EC sales list report: one fill row per customer and indicator, one split row per
-- transaction split behind it (SPLIT_NUMBER, the split's own number, is its key).
-- ---------------------------------------------------------------------------------------------
CREATE TABLE ECSALES_FILL (
    ACCOUNT_REF                 VARCHAR(8) NOT NULL,
    COUNTRY_CODE                VARCHAR(2),
    INDICATOR                   VARCHAR(1) NOT NULL,
    NET                         DOUBLE DEFAULT 0,
    VAT_NUMBER                  VARCHAR(20),
    PRIMARY KEY (ACCOUNT_REF, INDICATOR)
);

INSERT INTO ECSALES_FILL VALUES
    ('ABS001', 'FR', '0', 534.00, 'FR12345678901'),
    ('BRI002', 'DE', '0', 124.75, 'DE123456789'),
    ('BRI002', 'DE', '3', 60.00,  'DE123456789');

CREATE TABLE ECSALES_SPLIT (
    SPLIT_NUMBER                INTEGER NOT NULL PRIMARY KEY,
    ACCOUNT_REF                 VARCHAR(8),
    TYPE                        VARCHAR(2),
    COUNTRY_CODE                VARCHAR(2),
    DATE                        DATE,
    DETAILS                     VARCHAR(60),
    INDICATOR                   VARCHAR(1),
    NOMINAL_CODE                VARCHAR(8),
    NET                         DOUBLE DEFAULT 0,
    REF                         VARCHAR(30),
    VAT_NUMBER                  VARCHAR(20)
);

INSERT INTO ECSALES_SPLIT VALUES
    (11, 'ABS001', 'SI', 'FR', '2025-05-14', 'Oak chairs x6',      '0', '4000', 534.00, '1004', 'FR12345678901'),
    (14, 'BRI002', 'SI', 'DE', '2025-06-03', 'LED lamps x5',       '0', '4000', 124.75, '1005', 'DE123456789'),
    (15, 'BRI002', 'SI', 'DE', '2025-06-03', 'Fitting service',    '3', '4000',  60.00, '1005', 'DE123456789');

-- ---------------------------------------------------------------------------------------------
-- Receipts for VAT returns filed online (vat_return_receipts), keyed by UNIQUE_ID.
-- ---------------------------------------------------------------------------------------------
CREATE TABLE VAT_RETURN_RECEIPT (
    UNIQUE_ID                   INTEGER NOT NULL PRIMARY KEY,
    RECEIPT_TYPE                VARCHAR(20),
    CURRENCY_SYMBOL             VARCHAR(4),
    VAT_AMOUNT                  DOUBLE DEFAULT 0,
    HMRC_REFERENCE              VARCHAR(40),
    RECEIPT_TIMESTAMP           TIMESTAMP,
    PERIOD_START                DATE,
    PERIOD_END                  DATE,
    DUE_DATE                    DATE,
    DIRECTDEBIT_STATUS          VARCHAR(20),
    PAYMENT_DATE                DATE,
    NARRATIVE                   VARCHAR(255),
    EXTRA_INFO                  VARCHAR(255),
    RECORD_CREATE_DATE          TIMESTAMP,
    RECORD_MODIFY_DATE          TIMESTAMP,
    RECORD_DELETED              INTEGER NOT NULL DEFAULT 0
);

INSERT INTO VAT_RETURN_RECEIPT VALUES
    (1, 'Submission', '£', 412.10, '123456789012', '2025-02-05 14:22:31', '2024-10-01', '2024-12-31', '2025-02-07',
     'Not set up', NULL, 'Return for quarter to Dec 2024', '', '2025-02-05 14:22:31', '2025-02-05 14:22:31', 0),
    (2, 'Submission', '£', -107.02, '123456789013', '2025-05-06 10:01:00', '2025-01-01', '2025-03-31', '2025-05-07',
     'Repayment', '2025-05-20', 'Return for quarter to Mar 2025', 'Repayment due', '2025-05-06 10:01:00', '2025-05-20 08:00:00', 0),
    (3, 'Submission', '£', 0, NULL, '2025-05-06 09:58:00', '2025-01-01', '2025-03-31', NULL,
     NULL, NULL, 'Rejected duplicate', '', '2025-05-06 09:58:00', '2025-05-06 09:59:00', 1);

-- ---------------------------------------------------------------------------------------------
-- The VAT ledger (vat_ledger_records): one row per VAT period the package has recorded,
-- keyed by UNIQUE_ID.
-- ---------------------------------------------------------------------------------------------
CREATE TABLE VAT_LEDGER_RECORD (
    UNIQUE_ID                   INTEGER NOT NULL PRIMARY KEY,
    AMOUNT                      DOUBLE DEFAULT 0,
    PERIOD_START                DATE,
    PERIOD_END                  DATE,
    RETURN_TYPE                 VARCHAR(20),
    STATUS                      VARCHAR(20),
    RECORD_CREATE_DATE          TIMESTAMP,
    RECORD_MODIFY_DATE          TIMESTAMP,
    RECORD_DELETED              INTEGER NOT NULL DEFAULT 0
);

INSERT INTO VAT_LEDGER_RECORD VALUES
    (1, 412.10,  '2024-10-01', '2024-12-31', 'Standard', 'Paid',      '2025-01-02 09:00:00', '2025-02-07 12:00:00', 0),
    (2, -107.02, '2025-01-01', '2025-03-31', 'Standard', 'Submitted', '2025-04-01 09:00:00', '2025-05-06 10:01:00', 0),
    (3, 0,       '2025-01-01', '2025-03-31', 'Standard', 'Pending',   '2025-04-01 09:00:00', '2025-05-06 09:59:00', 1);

-- ---------------------------------------------------------------------------------------------
-- The company settings row (sage_companies): names, the three address blocks and the defaults.
-- ---------------------------------------------------------------------------------------------
CREATE TABLE COMPANY_SETTINGS (
    NAME                        VARCHAR(60),
    ADDRESS_1                   VARCHAR(60),
    ADDRESS_2                   VARCHAR(60),
    ADDRESS_3                   VARCHAR(60),
    ADDRESS_4                   VARCHAR(60),
    ADDRESS_5                   VARCHAR(60),
    C_ADDRESS_1                 VARCHAR(60),
    C_ADDRESS_2                 VARCHAR(60),
    C_ADDRESS_3                 VARCHAR(60),
    C_ADDRESS_4                 VARCHAR(60),
    C_ADDRESS_5                 VARCHAR(60),
    L_NAME                      VARCHAR(60),
    L_ADDRESS_1                 VARCHAR(60),
    L_ADDRESS_2                 VARCHAR(60),
    L_ADDRESS_3                 VARCHAR(60),
    L_ADDRESS_4                 VARCHAR(60),
    L_ADDRESS_5                 VARCHAR(60),
    TELEPHONE                   VARCHAR(30),
    FAX                         VARCHAR(30),
    EMAIL                       VARCHAR(255),
    WEB_ADDRESS                 VARCHAR(255),
    VAT_REG_NUMBER              VARCHAR(20),
    COMPANY_REGISTRATION_NUMBER VARCHAR(20),
    COUNTRY_CODE                VARCHAR(2),
    NOM_DEFAULT_SALES           VARCHAR(8),
    SOP_CARRIAGE_NOM_CODE       VARCHAR(8),
    SALES_DEFAULT_TAX_CODE      VARCHAR(4),
    UNIT_DECIMAL_PLACE          INTEGER DEFAULT 2,
    QTY_DECIMAL_PLACE           INTEGER DEFAULT 2
);

INSERT INTO COMPANY_SETTINGS VALUES
    ('Demo Trading Ltd', 'Unit 4 Riverside Park', 'Mill Lane', 'Northampton', 'Northants', 'NN1 2AB',
     'Unit 4 Riverside Park', 'Mill Lane', 'Northampton', 'Northants', 'NN1 2AB',
     'Demo Trading Ltd (stores)', 'Bay 2, Riverside Park', 'Mill Lane', 'Northampton', 'Northants', 'NN1 2AC',
     '01604 555010', '01604 555019', 'accounts@demo-trading.example', 'www.demo-trading.example',
     'GB123456789', '01234567', 'GB', '4000', '4905', 'T1', 2, 0);

-- ---------------------------------------------------------------------------------------------
-- Price records (sage_prices): a price list's (TYPE, PRICING_REF) price for a stock code.
-- ---------------------------------------------------------------------------------------------
CREATE TABLE PRICE (
    PRICE_ID                    VARCHAR(20) NOT NULL PRIMARY KEY,
    TYPE                        VARCHAR(1),
    PRICING_REF                 VARCHAR(8),
    STOCK_CODE                  VARCHAR(30),
    CALC_METHOD                 INTEGER DEFAULT 0,
    CALC_VALUE                  DOUBLE DEFAULT 0,
    ROUNDER_ADJUSTMENT          DOUBLE DEFAULT 0,
    ROUNDER_DIRECTION           INTEGER DEFAULT 0,
    ROUNDER_METHOD              INTEGER DEFAULT 0,
    ROUNDER_MULTIPLE_OF         DOUBLE DEFAULT 0,
    STORED_PRICE                DOUBLE DEFAULT 0
);

INSERT INTO PRICE VALUES
    ('0001', 'C', 'TRADE', 'CHAIR-OAK', 2, 10,  0,    1, 1, 0.5,  80.10),
    ('0002', 'C', 'TRADE', 'DESK-120',  2, 10,  0,    1, 1, 0.5, 162.00),
    ('0003', 'S', 'ABS001', 'BOLT-M6',  0, 7.25, 0,   0, 0, 0,     7.25);

-- ---------------------------------------------------------------------------------------------
-- Bank accounts (sage_banks), their statements (bank_statements) and the lines each statement
-- reconciled (bank_statement_lines). ACCOUNT_REF is the bank's nominal code.
-- ---------------------------------------------------------------------------------------------
CREATE TABLE BANK (
    ACCOUNT_REF                 VARCHAR(8) NOT NULL PRIMARY KEY,
    NAME                        VARCHAR(60)
);

INSERT INTO BANK VALUES
    ('1200', 'Bank Current Account'),
    ('1210', 'Bank Deposit Account'),
    ('1230', 'Petty Cash');

CREATE TABLE BANK_STATEMENT (
    ACCOUNT_REF                 VARCHAR(8) NOT NULL,
    STATEMENT_REF               VARCHAR(20) NOT NULL,
    STATEMENT_DATE              DATE,
    OPENING_BALANCE             DOUBLE DEFAULT 0,
    CLOSING_BALANCE             DOUBLE DEFAULT 0,
    AMOUNT_IN                   DOUBLE DEFAULT 0,
    AMOUNT_OUT                  DOUBLE DEFAULT 0,
    CHARGES                     DOUBLE DEFAULT 0,
    CHARGES_DATE                DATE,
    CHARGES_ID                  INTEGER DEFAULT 0,
    CHARGES_NOM_CODE            VARCHAR(8),
    INTEREST                    DOUBLE DEFAULT 0,
    INTEREST_DATE               DATE,
    INTEREST_ID                 INTEGER DEFAULT 0,
    INTEREST_NOM_CODE           VARCHAR(8),
    RECONCILIATION_DATE         DATE,
    PRIMARY KEY (ACCOUNT_REF, STATEMENT_REF)
);

INSERT INTO BANK_STATEMENT VALUES
    ('1200', 'STMT-2025-05', '2025-05-31', 8390.25, 8840.25, 450.00, 0, 0, NULL, 0, '7900', 0, NULL, 0, '4900', '2025-06-02'),
    ('1200', 'STMT-2025-06', '2025-06-30', 8840.25, 8827.75, 0, 0, 12.50, '2025-06-30', 8, '7900', 0, NULL, 0, '4900', NULL);

CREATE TABLE BANK_STATEMENT_LINE (
    ACCOUNT_REF                 VARCHAR(8) NOT NULL,
    ITEM_NUMBER                 INTEGER NOT NULL,
    TRAN_NUMBER                 INTEGER,
    AMOUNT                      DOUBLE DEFAULT 0,
    PRIMARY KEY (ACCOUNT_REF, ITEM_NUMBER)
);

INSERT INTO BANK_STATEMENT_LINE VALUES
    ('1200', 1, 4, 450.00),
    ('1200', 2, 8, -12.50);

-- ---------------------------------------------------------------------------------------------
-- The company's own delivery addresses (company_del_addrs).
-- ---------------------------------------------------------------------------------------------
CREATE TABLE COMPANY_DEL_ADDR (
    ADDRESS_REF                 VARCHAR(10) NOT NULL PRIMARY KEY,
    UUID                        VARCHAR(36),
    ADDRESS_TYPE_NAME           VARCHAR(20),
    IS_DEFAULT                  INTEGER NOT NULL DEFAULT 0,
    NAME                        VARCHAR(60),
    DESCRIPTION                 VARCHAR(60),
    REFERENCE                   VARCHAR(20),
    ADDRESS_1                   VARCHAR(60),
    ADDRESS_2                   VARCHAR(60),
    ADDRESS_3                   VARCHAR(60),
    ADDRESS_4                   VARCHAR(60),
    ADDRESS_5                   VARCHAR(60),
    COUNTRY_CODE                VARCHAR(2),
    CONTACT_NAME                VARCHAR(30),
    CONTACT_ROLE                VARCHAR(30),
    TELEPHONE                   VARCHAR(30),
    TELEPHONE_2                 VARCHAR(30),
    FAX                         VARCHAR(30),
    EMAIL                       VARCHAR(255),
    NOTES                       VARCHAR(255),
    TAX_CODE                    VARCHAR(4),
    VAT_REG_NUMBER              VARCHAR(20),
    RECORD_DELETED              INTEGER NOT NULL DEFAULT 0
);

INSERT INTO COMPANY_DEL_ADDR VALUES
    ('MAIN', '5d0c7a52-0d4e-4f5e-9a36-1b1f0f2b9c01', 'Delivery', 1, 'Demo Trading Ltd', 'Head office', 'HO',
     'Unit 4 Riverside Park', 'Mill Lane', 'Northampton', 'Northants', 'NN1 2AB', 'GB',
     'Goods In', 'Stores', '01604 555010', '01604 555012', '', 'goodsin@demo-trading.example', 'Dock 2 after 2pm', 'T1', 'GB123456789', 0),
    ('STORE2', '7a9e2d11-4c3b-4b8a-8f21-3c2d5e6f7a02', 'Warehouse', 0, 'Demo Trading Ltd', 'Overflow store', 'ST2',
     'Bay 2, Riverside Park', 'Mill Lane', 'Northampton', 'Northants', 'NN1 2AC', 'GB',
     NULL, NULL, NULL, NULL, NULL, NULL, NULL, 'T1', NULL, 0),
    ('OLDYARD', 'c3b1e0f4-9d8a-4e2b-b7c6-5a4d3e2f1b03', 'Delivery', 0, 'Demo Trading Ltd', 'Old yard (closed)', 'OY',
     'Old Yard', 'Station Road', 'Wellingborough', 'Northants', 'NN8 1AA', 'GB',
     NULL, NULL, NULL, NULL, NULL, NULL, NULL, 'T1', NULL, 1);

-- ---------------------------------------------------------------------------------------------
-- The update-ledgers report (update_ledgers): what posting the invoices to the ledgers did.
-- ---------------------------------------------------------------------------------------------
CREATE TABLE UPDATE_LEDGER (
    INVOICE_NUMBER              INTEGER NOT NULL,
    TRAN_NUMBER                 INTEGER,
    TYPE                        VARCHAR(2),
    ACCOUNT_REF                 VARCHAR(8),
    DATE                        DATE,
    STOCK_CODE                  VARCHAR(30),
    DESCRIPTION                 VARCHAR(60),
    NOMINAL_CODE                VARCHAR(8),
    QUANTITY                    DOUBLE DEFAULT 0,
    NET_AMOUNT                  DOUBLE DEFAULT 0,
    TAX_AMOUNT                  DOUBLE DEFAULT 0,
    GROSS_AMOUNT                DOUBLE DEFAULT 0,
    CARR_GROSS                  DOUBLE DEFAULT 0,
    ERROR                       VARCHAR(255)
);

INSERT INTO UPDATE_LEDGER VALUES
    (1001, 1, 'SI', 'ABS001', '2025-03-12', 'CHAIR-OAK', 'Oak dining chair', '4000', 10.5, 1042.00, 208.40, 1250.40, 0, ''),
    (1003, 7, 'SI', 'O''NEIL', '2025-05-05', 'LAMP-LED', 'LED desk lamp', '4000', 3, 83.33, 16.66, 99.99, 0, ''),
    (1006, NULL, 'SI', 'CAS003', '2025-06-20', 'DESK-120', 'Office desk 1200mm', '4000', 1, 149.99, 30.00, 179.99, 0, 'Date is before the lock date');

-- ---------------------------------------------------------------------------------------------
-- The reverse-charge sales list report: its header, its detail lines and the monthly return.
-- ---------------------------------------------------------------------------------------------
CREATE TABLE VAT_REV_CHARGE_HEADER (
    NAME                        VARCHAR(60),
    ADDRESS_1                   VARCHAR(60),
    ADDRESS_2                   VARCHAR(60),
    ADDRESS_3                   VARCHAR(60),
    VAT_NUMBER                  VARCHAR(20),
    DATE_FROM                   DATE,
    DATE_TO                     DATE
);

INSERT INTO VAT_REV_CHARGE_HEADER VALUES
    ('Demo Trading Ltd', 'Unit 4 Riverside Park', 'Mill Lane', 'Northampton', 'GB123456789', '2025-04-01', '2025-06-30');

CREATE TABLE VAT_REV_CHARGE_DETAIL (
    TRANS_NO                    INTEGER NOT NULL PRIMARY KEY,
    TRAN_TYPE                   VARCHAR(2),
    CUSTOMER_REF                VARCHAR(8),
    NOMINAL_REF                 VARCHAR(8),
    VAT_NUMBER                  VARCHAR(20),
    DATE                        DATE,
    AMOUNT                      DOUBLE DEFAULT 0
);

INSERT INTO VAT_REV_CHARGE_DETAIL VALUES
    (9, 'SI', 'CAS003', '4000', 'GB987654321', '2025-05-12', 5200.00),
    (10, 'SC', 'CAS003', '4000', 'GB987654321', '2025-06-02', -400.00);

CREATE TABLE VAT_REV_CHARGE_RETURN (
    CUSTOMER_REF                VARCHAR(8) NOT NULL PRIMARY KEY,
    VAT_NUMBER                  VARCHAR(20),
    MONTH_1                     DOUBLE DEFAULT 0,
    MONTH_2                     DOUBLE DEFAULT 0,
    MONTH_3                     DOUBLE DEFAULT 0,
    MONTH_4                     DOUBLE DEFAULT 0,
    MONTH_5                     DOUBLE DEFAULT 0,
    MONTH_6                     DOUBLE DEFAULT 0,
    MONTH_7                     DOUBLE DEFAULT 0,
    MONTH_8                     DOUBLE DEFAULT 0,
    MONTH_9                     DOUBLE DEFAULT 0,
    MONTH_10                    DOUBLE DEFAULT 0,
    MONTH_11                    DOUBLE DEFAULT 0,
    MONTH_12                    DOUBLE DEFAULT 0
);

INSERT INTO VAT_REV_CHARGE_RETURN VALUES
    ('CAS003', 'GB987654321', 0, 5200.00, -400.00, 0, 0, 0, 0, 0, 0, 0, 0, 0);

-- ---------------------------------------------------------------------------------------------
-- Direct debit payment requests (direct_debit_payment_requests) and card payments taken through
-- the payment gateway (protx_payments).
-- ---------------------------------------------------------------------------------------------
CREATE TABLE DIRECT_DEBIT_PAYMENT_REQUEST (
    UNIQUE_ID                   INTEGER NOT NULL PRIMARY KEY,
    ACCOUNT_REF                 VARCHAR(8),
    REFERENCE                   VARCHAR(30),
    AMOUNT                      DOUBLE DEFAULT 0,
    REQUEST_DATE                DATE,
    STATUS                      VARCHAR(20)
);

INSERT INTO DIRECT_DEBIT_PAYMENT_REQUEST VALUES
    (1, 'ABS001', '1001', 1250.40, '2025-04-01', 'Collected'),
    (2, 'CAS003', '1002', 318.00,  '2025-06-15', 'Pending');

CREATE TABLE PROTX_PAYMENT (
    UNIQUE_ID                   INTEGER NOT NULL PRIMARY KEY,
    VENDOR_TX_CODE              VARCHAR(40),
    ACCOUNT_REF                 VARCHAR(8),
    AMOUNT                      DOUBLE DEFAULT 0,
    TRAN_DATE                   DATE,
    STATUS                      VARCHAR(20)
);

INSERT INTO PROTX_PAYMENT VALUES
    (1, 'DEMO-20250601-0001', 'BRI002', 450.00, '2025-06-01', 'OK'),
    (2, 'DEMO-20250605-0002', 'O''NEIL', 99.99, '2025-06-05', 'DECLINED');

-- ---------------------------------------------------------------------------------------------
-- Clears of the audit trail (clear_audit_trail_events) and the transaction ranges each one
-- removed (cleared_tran_ranges).
-- ---------------------------------------------------------------------------------------------
CREATE TABLE CLEAR_AUDIT_TRAIL_EVENT (
    UNIQUE_ID                   INTEGER NOT NULL PRIMARY KEY,
    CLEAR_DATE                  DATE,
    RUN_DATE                    TIMESTAMP,
    USERNAME                    VARCHAR(30)
);

INSERT INTO CLEAR_AUDIT_TRAIL_EVENT VALUES
    (1, '2023-12-31', '2024-02-03 17:45:12', 'MANAGER');

CREATE TABLE CLEARED_TRAN_RANGE (
    UNIQUE_ID                   INTEGER NOT NULL PRIMARY KEY,
    EVENT_ID                    INTEGER,
    FIRST_TRAN_NUMBER           INTEGER,
    LAST_TRAN_NUMBER            INTEGER
);

INSERT INTO CLEARED_TRAN_RANGE VALUES
    (1, 1, 101, 103);

-- ---------------------------------------------------------------------------------------------
-- Charity statement-of-financial-activities categories (sofa_categories) and stock categories
-- (sage_stock_categories), each keyed by its number.
-- ---------------------------------------------------------------------------------------------
CREATE TABLE SOFA_CATEGORY (
    NUMBER                      INTEGER NOT NULL PRIMARY KEY,
    NAME                        VARCHAR(60)
);

INSERT INTO SOFA_CATEGORY VALUES
    (1, 'Donations and legacies'),
    (2, 'Charitable activities');

CREATE TABLE STOCK_CAT (
    NUMBER                      INTEGER NOT NULL PRIMARY KEY,
    NAME                        VARCHAR(30)
);

INSERT INTO STOCK_CAT VALUES
    (1, 'Furniture'),
    (2, 'Lighting'),
    (3, 'Fixings');

-- ---------------------------------------------------------------------------------------------
-- Control accounts (control_accounts): each control's name and the nominal account it posts to.
-- ---------------------------------------------------------------------------------------------
CREATE TABLE CONTROL_DATA (
    NAME                        VARCHAR(30) NOT NULL PRIMARY KEY,
    ACCOUNT_REF                 VARCHAR(8),
    RECORD_MODIFY_DATE          TIMESTAMP
);

INSERT INTO CONTROL_DATA VALUES
    ('DEBTORS',            '1100', '2024-01-01 00:00:00'),
    ('CREDITORS',          '2100', '2024-01-01 00:00:00'),
    ('DEFAULT_BANK',       '1200', '2024-01-01 00:00:00'),
    ('SALES_TAX',          '2200', '2024-01-01 00:00:00'),
    ('PURCHASE_TAX',       '2201', '2024-01-01 00:00:00'),
    ('RETAINED_EARNINGS',  '3200', '2024-01-01 00:00:00'),
    ('CARRIAGE',           '4905', '2024-01-01 00:00:00');

-- ---------------------------------------------------------------------------------------------
-- The financial year's periods (financial_periods): the year that COMPANY.FINANCIAL_YEAR and
-- START_MONTH describe, one row per month. The sentinel counts it with no modify column.
-- ---------------------------------------------------------------------------------------------
CREATE TABLE PERIOD (
    PERIOD                      INTEGER NOT NULL PRIMARY KEY,
    DESCRIPTION                 VARCHAR(30)
);

INSERT INTO PERIOD VALUES
    (1, 'April 2025'), (2, 'May 2025'), (3, 'June 2025'), (4, 'July 2025'),
    (5, 'August 2025'), (6, 'September 2025'), (7, 'October 2025'), (8, 'November 2025'),
    (9, 'December 2025'), (10, 'January 2026'), (11, 'February 2026'), (12, 'March 2026');
