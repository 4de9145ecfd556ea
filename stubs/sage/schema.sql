-- Stand-in for the accounting package's company database, for local runs and tests.
-- make-company.sh builds ACCDATA/company.sqlite from this file and demo.sql; the connector reads it
-- through unixODBC (libsqliteodbc, driver SQLite3) and the managed SDO engine in SdoEngine/ reads
-- and writes the same file.
--
-- Names are upper case, as the connector's SQL names them. Dates are DATE ('yyyy-MM-dd') and
-- stamps TIMESTAMP ('yyyy-MM-dd HH:mm:ss'); the ODBC driver hands both back as DateTime.
-- Amounts are DOUBLE, flags INTEGER 0/1. Each table is one block; a later round adds tables and
-- columns. The first column of a data table is its key: the engine's Find and its record order use it.

-- ---------------------------------------------------------------------------------------------
-- Company setup: one row. Object SetupData.
-- FINANCIAL_YEAR is the calendar year in which the current financial year starts, START_MONTH its
-- first month (1-12). LOCK_DATE with CLOSED_LEDGER_ENABLED = 1 closes the ledger up to that date.
-- ---------------------------------------------------------------------------------------------
CREATE TABLE COMPANY (
    COMPANY_NAME                VARCHAR(60) NOT NULL,
    ADDRESS_1                   VARCHAR(60),
    ADDRESS_2                   VARCHAR(60),
    ADDRESS_3                   VARCHAR(60),
    ADDRESS_4                   VARCHAR(60),
    ADDRESS_5                   VARCHAR(60),
    TELEPHONE                   VARCHAR(30),
    EMAIL                       VARCHAR(255),
    VAT_REG_NUMBER              VARCHAR(20),
    COMPANY_REGISTRATION_NUMBER VARCHAR(20),
    COUNTRY_CODE                VARCHAR(2),
    CURRENCY_CODE               VARCHAR(3),
    ACCOUNTS_VERSION            INTEGER,
    FINANCIAL_YEAR              INTEGER,
    START_MONTH                 INTEGER,
    LOCK_DATE                   DATE,
    CLOSED_LEDGER_ENABLED       INTEGER NOT NULL DEFAULT 0,
    RETAINED_EARNINGS_NOMINAL   VARCHAR(8),
    RECORD_MODIFY_DATE          TIMESTAMP
);

-- ---------------------------------------------------------------------------------------------
-- Users allowed to log in (engine and ODBC). USER_NAME compares without case. Not an object.
-- ---------------------------------------------------------------------------------------------
CREATE TABLE USERS (
    USER_NAME                   VARCHAR(30) NOT NULL PRIMARY KEY COLLATE NOCASE,
    PASSWORD                    VARCHAR(30) NOT NULL DEFAULT ''
);

-- ---------------------------------------------------------------------------------------------
-- Engine bookkeeping, not objects: who is logged in, and which records are held for edit.
-- PID and HOST let a later login tell a live holder from one whose process has gone.
-- ---------------------------------------------------------------------------------------------
CREATE TABLE ENGINE_LOGINS (
    USER_NAME                   VARCHAR(30) NOT NULL PRIMARY KEY COLLATE NOCASE,
    WORKSPACE_ID                VARCHAR(40) NOT NULL,
    WORKSPACE_NAME              VARCHAR(60),
    PID                         INTEGER NOT NULL,
    HOST                        VARCHAR(64) NOT NULL,
    STARTED                     TIMESTAMP NOT NULL
);

CREATE TABLE ENGINE_LOCKS (
    TABLE_NAME                  VARCHAR(40) NOT NULL,
    RECORD_KEY                  VARCHAR(60) NOT NULL,
    WORKSPACE_ID                VARCHAR(40) NOT NULL,
    PID                         INTEGER NOT NULL,
    HOST                        VARCHAR(64) NOT NULL,
    LOCKED_AT                   TIMESTAMP NOT NULL,
    PRIMARY KEY (TABLE_NAME, RECORD_KEY)
);

-- ---------------------------------------------------------------------------------------------
-- The entity tables below carry RECORD_MODIFY_DATE (stamped on every change; the delta reads take
-- rows stamped at or after their date) and, where a record can be deleted and kept, RECORD_DELETED
-- (1 = deleted: left out of full reads and key lists, flagged in the delta reads whose model has a
-- sage_deleted field). Where a table mirrors a model, its columns are the model's JSON names in
-- upper case.
-- ---------------------------------------------------------------------------------------------

-- ---------------------------------------------------------------------------------------------
-- Products. Object StockRecord. Read as products (SageProduct: sage_stock_code = STOCK_CODE,
-- sale_price = SALES_PRICE). NOMINAL_CODE and TAX_CODE are the codes its sales lines take.
-- ---------------------------------------------------------------------------------------------
CREATE TABLE STOCK (
    STOCK_CODE                  VARCHAR(30) NOT NULL PRIMARY KEY,
    DESCRIPTION                 VARCHAR(60),
    SALES_PRICE                 DOUBLE DEFAULT 0,
    COST_PRICE                  DOUBLE DEFAULT 0,
    QTY_IN_STOCK                DOUBLE DEFAULT 0,
    REORDER_LEVEL               DOUBLE DEFAULT 0,
    RECORD_MODIFY_DATE          TIMESTAMP,
    RECORD_DELETED              INTEGER NOT NULL DEFAULT 0,
    NOMINAL_CODE                VARCHAR(8),
    TAX_CODE                    VARCHAR(4)
);

-- ---------------------------------------------------------------------------------------------
-- Customers. Object SalesRecord. Read as customers (SageCustomer: sage_account_ref = ACCOUNT_REF,
-- sage_deleted = RECORD_DELETED; the other columns are its JSON names). Flags are 0/1.
-- ---------------------------------------------------------------------------------------------
CREATE TABLE SALES_LEDGER (
    ACCOUNT_REF                 VARCHAR(8) NOT NULL PRIMARY KEY,
    NAME                        VARCHAR(60),
    CONTACT_NAME                VARCHAR(30),
    ADDRESS_1                   VARCHAR(60),
    ADDRESS_2                   VARCHAR(60),
    CITY                        VARCHAR(60),
    COUNTY                      VARCHAR(60),
    POSTCODE                    VARCHAR(60),
    COUNTRY_CODE                VARCHAR(2),
    TELEPHONE                   VARCHAR(30),
    TELEPHONE_2                 VARCHAR(30),
    FAX                         VARCHAR(30),
    EMAIL                       VARCHAR(255),
    EMAIL_2                     VARCHAR(255),
    EMAIL_3                     VARCHAR(255),
    EMAIL_4                     VARCHAR(255),
    EMAIL_5                     VARCHAR(255),
    EMAIL_6                     VARCHAR(255),
    WEBSITE                     VARCHAR(255),
    TWITTER_ADDRESS             VARCHAR(255),
    LINKEDIN_ADDRESS            VARCHAR(255),
    FACEBOOK_ADDRESS            VARCHAR(255),
    TRADE_CONTACT               VARCHAR(30),
    BALANCE                     DOUBLE DEFAULT 0,
    CREDIT_LIMIT                DOUBLE DEFAULT 0,
    DISCOUNT_RATE               DOUBLE DEFAULT 0,
    DISCOUNT_TYPE               INTEGER,
    PRICE_LIST_REF              VARCHAR(8),
    PRICING_REF                 VARCHAR(8),
    CURRENCY_CODE               INTEGER,
    DEFAULT_TAX_CODE            VARCHAR(4),
    DEFAULT_NOMINAL_CODE        VARCHAR(8),
    USE_DEFAULT_TAX_FOR_SALES   INTEGER NOT NULL DEFAULT 0,
    USE_DEFAULT_NOMINAL_FOR_SALES INTEGER NOT NULL DEFAULT 0,
    DEPARTMENT_NUMBER           INTEGER,
    VAT_NUMBER                  VARCHAR(20),
    EORI_NUMBER                 VARCHAR(20),
    UKIMS_NUMBER                VARCHAR(40),
    COMPANY_REG_NUMBER          VARCHAR(20),
    DUNS_NUMBER                 VARCHAR(20),
    ANALYSIS_1                  VARCHAR(30),
    ANALYSIS_2                  VARCHAR(30),
    ANALYSIS_3                  VARCHAR(30),
    ANALYSIS_4                  VARCHAR(30),
    ANALYSIS_5                  VARCHAR(30),
    ANALYSIS_6                  VARCHAR(30),
    TRADING_TERMS               VARCHAR(60),
    INCOTERMS                   INTEGER,
    SETTLEMENT_DUE_DAYS         INTEGER,
    SETTLEMENT_DISCOUNT_RATE    DOUBLE,
    PAYMENT_DUE_DAYS            INTEGER,
    PAYMENT_DUE_FROM            INTEGER,
    AVERAGE_PAY_DAYS            DOUBLE,
    CREDIT_REF                  VARCHAR(30),
    BUREAU_CODE                 INTEGER,
    CREDIT_POSITION_CODE        INTEGER,
    ACCOUNT_STATUS_CODE         INTEGER,
    ACCOUNT_STATUS_TEXT         VARCHAR(30),
    ACCOUNT_OPENED_DATE         DATE,
    LAST_CREDIT_REVIEW          DATE,
    NEXT_CREDIT_REVIEW          DATE,
    CREDIT_APPLIED_DATE         DATE,
    CREDIT_RECEIVED_DATE        DATE,
    CREDIT_MEMO                 VARCHAR(255),
    ON_HOLD                     INTEGER NOT NULL DEFAULT 0,
    ACCOUNT_ON_HOLD             INTEGER NOT NULL DEFAULT 0,
    INACTIVE_FLAG               INTEGER NOT NULL DEFAULT 0,
    PRIORITY_CUSTOMER           INTEGER NOT NULL DEFAULT 0,
    CAN_CHARGE_CREDIT           INTEGER NOT NULL DEFAULT 0,
    RESTRICT_MAILING            INTEGER NOT NULL DEFAULT 0,
    TERMS_AGREED                INTEGER NOT NULL DEFAULT 0,
    EXCLUDE_PAYMENT_REMINDERS   INTEGER NOT NULL DEFAULT 0,
    LETTERS_VIA_EMAIL           INTEGER NOT NULL DEFAULT 0,
    ONLINE_RECEIPTS             INTEGER NOT NULL DEFAULT 0,
    BANK_NAME                   VARCHAR(60),
    BANK_ADDRESS_1              VARCHAR(60),
    BANK_ADDRESS_2              VARCHAR(60),
    BANK_ADDRESS_3              VARCHAR(60),
    BANK_ADDRESS_4              VARCHAR(60),
    BANK_ADDRESS_5              VARCHAR(60),
    BANK_ACCOUNT_NAME           VARCHAR(60),
    BANK_SORT_CODE              VARCHAR(10),
    BANK_ACCOUNT_NUMBER         VARCHAR(20),
    BACS_REF                    VARCHAR(20),
    BANK_IBAN                   VARCHAR(40),
    BANK_BIC                    VARCHAR(20),
    BANK_ROLL_NUMBER            VARCHAR(20),
    BANK_ADDITIONAL_REF_1       VARCHAR(30),
    BANK_ADDITIONAL_REF_2       VARCHAR(30),
    BANK_ADDITIONAL_REF_3       VARCHAR(30),
    PAYMENT_METHOD_ID           INTEGER,
    DD_LAST_UPDATED             DATE,
    DD_MANDATE_REF              VARCHAR(40),
    DD_MANDATE_ID               VARCHAR(40),
    RECORD_MODIFY_DATE          TIMESTAMP,
    RECORD_DELETED              INTEGER NOT NULL DEFAULT 0
);

-- ---------------------------------------------------------------------------------------------
-- Suppliers. Object PurchaseRecord. Read as suppliers (SageSupplier: sage_account_ref =
-- ACCOUNT_REF, sage_memo = MEMO, sage_deleted = RECORD_DELETED; the other columns are its JSON
-- names). CURRENCY_CODE null reads as the model's default, 1.
-- ---------------------------------------------------------------------------------------------
CREATE TABLE PURCHASE_LEDGER (
    ACCOUNT_REF                 VARCHAR(8) NOT NULL PRIMARY KEY,
    NAME                        VARCHAR(60),
    CONTACT_NAME                VARCHAR(30),
    ADDRESS_1                   VARCHAR(60),
    ADDRESS_2                   VARCHAR(60),
    CITY                        VARCHAR(60),
    COUNTY                      VARCHAR(60),
    POSTCODE                    VARCHAR(60),
    COUNTRY_CODE                VARCHAR(2),
    TELEPHONE                   VARCHAR(30),
    TELEPHONE_2                 VARCHAR(30),
    FAX                         VARCHAR(30),
    EMAIL                       VARCHAR(255),
    EMAIL_2                     VARCHAR(255),
    EMAIL_3                     VARCHAR(255),
    EMAIL_4                     VARCHAR(255),
    EMAIL_5                     VARCHAR(255),
    EMAIL_6                     VARCHAR(255),
    WEBSITE                     VARCHAR(255),
    TWITTER                     VARCHAR(255),
    LINKEDIN                    VARCHAR(255),
    FACEBOOK                    VARCHAR(255),
    TRADE_CONTACT               VARCHAR(30),
    BALANCE                     DOUBLE DEFAULT 0,
    CREDIT_LIMIT                DOUBLE DEFAULT 0,
    DISCOUNT_RATE               DOUBLE,
    CURRENCY_CODE               INTEGER,
    DEFAULT_TAX_CODE            VARCHAR(4),
    DEFAULT_NOMINAL_CODE        VARCHAR(8),
    USE_DEFAULT_TAX_FOR_PURCHASES INTEGER NOT NULL DEFAULT 0,
    USE_DEFAULT_NOMINAL_FOR_PURCHASES INTEGER NOT NULL DEFAULT 0,
    DEPARTMENT_NUMBER           INTEGER,
    VAT_NUMBER                  VARCHAR(20),
    EORI_NUMBER                 VARCHAR(20),
    UKIMS_NUMBER                VARCHAR(40),
    COMPANY_REG_NUMBER          VARCHAR(20),
    DUNS_NUMBER                 VARCHAR(20),
    ANALYSIS_1                  VARCHAR(30),
    ANALYSIS_2                  VARCHAR(30),
    ANALYSIS_3                  VARCHAR(30),
    ANALYSIS_4                  VARCHAR(30),
    ANALYSIS_5                  VARCHAR(30),
    ANALYSIS_6                  VARCHAR(30),
    TRADING_TERMS               VARCHAR(60),
    INCOTERMS                   INTEGER,
    SETTLEMENT_DUE_DAYS         INTEGER,
    SETTLEMENT_DISCOUNT_RATE    DOUBLE,
    PAYMENT_DUE_DAYS            INTEGER,
    PAYMENT_DUE_FROM            INTEGER,
    AVERAGE_PAY_DAYS            DOUBLE,
    CREDIT_REFERENCE            VARCHAR(30),
    BUREAU_CODE                 INTEGER,
    CREDIT_POSITION             INTEGER,
    ACCOUNT_STATUS              INTEGER,
    ACCOUNT_OPENED              DATE,
    LAST_CREDIT_REVIEW          DATE,
    NEXT_CREDIT_REVIEW          DATE,
    CREDIT_APPLICATION_DATE     DATE,
    CREDIT_RECEIVED_DATE        DATE,
    MEMO                        VARCHAR(255),
    ON_HOLD                     INTEGER NOT NULL DEFAULT 0,
    INACTIVE_FLAG               INTEGER NOT NULL DEFAULT 0,
    PRIORITY_SUPPLIER           INTEGER NOT NULL DEFAULT 0,
    CAN_CHARGE_CREDIT           INTEGER NOT NULL DEFAULT 0,
    RESTRICT_MAILING            INTEGER NOT NULL DEFAULT 0,
    TERMS_AGREED                INTEGER NOT NULL DEFAULT 0,
    EXCLUDE_PAYMENT_REMINDERS   INTEGER NOT NULL DEFAULT 0,
    LETTERS_VIA_EMAIL           INTEGER NOT NULL DEFAULT 0,
    ONLINE_PAYMENTS             INTEGER NOT NULL DEFAULT 0,
    BANK_NAME                   VARCHAR(60),
    BANK_ADDRESS_1              VARCHAR(60),
    BANK_ADDRESS_2              VARCHAR(60),
    BANK_ADDRESS_3              VARCHAR(60),
    BANK_ADDRESS_4              VARCHAR(60),
    BANK_ADDRESS_5              VARCHAR(60),
    BANK_ACCOUNT_NAME           VARCHAR(60),
    BANK_SORT_CODE              VARCHAR(10),
    BANK_ACCOUNT_NUMBER         VARCHAR(20),
    BACS_REF                    VARCHAR(20),
    BANK_IBAN                   VARCHAR(40),
    BANK_BIC                    VARCHAR(20),
    BANK_ROLL_NUMBER            VARCHAR(20),
    BANK_ADDITIONAL_REF_1       VARCHAR(30),
    BANK_ADDITIONAL_REF_2       VARCHAR(30),
    BANK_ADDITIONAL_REF_3       VARCHAR(30),
    PAYMENT_METHOD_ID           INTEGER,
    RECORD_MODIFY_DATE          TIMESTAMP,
    RECORD_DELETED              INTEGER NOT NULL DEFAULT 0
);

-- ---------------------------------------------------------------------------------------------
-- Nominal accounts. Object NominalRecord. Read as nominal_accounts (SageNominalAccount:
-- nominal_code = ACCOUNT_REF).
-- ---------------------------------------------------------------------------------------------
CREATE TABLE NOMINAL_LEDGER (
    ACCOUNT_REF                 VARCHAR(8) NOT NULL PRIMARY KEY,
    NAME                        VARCHAR(60),
    BALANCE                     DOUBLE DEFAULT 0,
    RECORD_MODIFY_DATE          TIMESTAMP,
    RECORD_DELETED              INTEGER NOT NULL DEFAULT 0
);

-- ---------------------------------------------------------------------------------------------
-- Audit trail headers, one row per transaction. Object HeaderData. Read as transactions
-- (SageTransaction: tran_number = TRAN_NUMBER, ...); a deleted transaction stays, DELETED_FLAG = 1.
-- TYPE: SI/SC/SR sales invoice/credit/receipt, PI/PC/PP purchase invoice/credit/payment,
-- JD/JC journal debit/credit, BP/BR bank payment/receipt.
-- ---------------------------------------------------------------------------------------------
CREATE TABLE AUDIT_HEADER (
    TRAN_NUMBER                 INTEGER NOT NULL PRIMARY KEY,
    TYPE                        VARCHAR(2) NOT NULL,
    ACCOUNT_REF                 VARCHAR(8),
    BANK_CODE                   VARCHAR(8),
    DATE                        DATE,
    DETAILS                     VARCHAR(60),
    NET_AMOUNT                  DOUBLE DEFAULT 0,
    TAX_AMOUNT                  DOUBLE DEFAULT 0,
    GROSS_AMOUNT                DOUBLE DEFAULT 0,
    RECORD_MODIFY_DATE          TIMESTAMP,
    DELETED_FLAG                INTEGER NOT NULL DEFAULT 0
);

-- ---------------------------------------------------------------------------------------------
-- Sales orders and their lines. Read as sales_orders (SageSalesOrder: sage_order_number =
-- ORDER_NUMBER; order_number, the sender's own number, = CUST_ORDER_NUMBER; items from SOP_ITEM).
-- A change to a line alone stamps only the line, and still brings its order into a delta.
-- NAME is the customer's name, as on INVOICE; COMMENT_1 is a line's comment (a serial number).
-- ---------------------------------------------------------------------------------------------
CREATE TABLE SALES_ORDER (
    ORDER_NUMBER                INTEGER NOT NULL PRIMARY KEY,
    ACCOUNT_REF                 VARCHAR(8),
    CUST_ORDER_NUMBER           VARCHAR(30),
    ORDER_DATE                  DATE,
    DESPATCH_DATE               DATE,
    NET_AMOUNT                  DOUBLE DEFAULT 0,
    TAX_AMOUNT                  DOUBLE DEFAULT 0,
    GROSS_AMOUNT                DOUBLE DEFAULT 0,
    RECORD_MODIFY_DATE          TIMESTAMP,
    RECORD_DELETED              INTEGER NOT NULL DEFAULT 0,
    NAME                        VARCHAR(60),
    -- The amounts in the order's currency; the base currency's order carries its base amounts.
    FOREIGN_NET_AMOUNT          DOUBLE DEFAULT 0,
    FOREIGN_TAX_AMOUNT          DOUBLE DEFAULT 0,
    FOREIGN_GROSS_AMOUNT        DOUBLE DEFAULT 0
);

-- Order and invoice lines share the columns of SageInvoiceItem (its JSON names); ITEM_NUMBER
-- orders the lines of one document.
CREATE TABLE SOP_ITEM (
    ITEM_ID                     INTEGER NOT NULL PRIMARY KEY,
    ORDER_NUMBER                INTEGER NOT NULL,
    ITEM_NUMBER                 INTEGER NOT NULL,
    STOCK_CODE                  VARCHAR(30),
    DESCRIPTION                 VARCHAR(60),
    QUANTITY                    DOUBLE DEFAULT 0,
    UNIT_PRICE                  DOUBLE DEFAULT 0,
    NET_AMOUNT                  DOUBLE DEFAULT 0,
    TAX_AMOUNT                  DOUBLE DEFAULT 0,
    TAX_CODE                    VARCHAR(4),
    NOMINAL_CODE                VARCHAR(8),
    FULL_NET                    DOUBLE,
    DISCOUNT_AMOUNT             DOUBLE,
    ADD_DISC_RATE               DOUBLE,
    RECORD_MODIFY_DATE          TIMESTAMP,
    COMMENT_1                   VARCHAR(60),
    FOREIGN_UNIT_PRICE          DOUBLE DEFAULT 0,
    FOREIGN_NET_AMOUNT          DOUBLE DEFAULT 0,
    FOREIGN_TAX_AMOUNT          DOUBLE DEFAULT 0
);

-- ---------------------------------------------------------------------------------------------
-- Purchase orders and their lines. Read as purchase_orders (SagePurchaseOrder: sage_order_number
-- = ORDER_NUMBER, items from POP_ITEM).
-- ---------------------------------------------------------------------------------------------
CREATE TABLE PURCHASE_ORDER (
    ORDER_NUMBER                INTEGER NOT NULL PRIMARY KEY,
    ACCOUNT_REF                 VARCHAR(8),
    ORDER_DATE                  DATE,
    NET_AMOUNT                  DOUBLE DEFAULT 0,
    TAX_AMOUNT                  DOUBLE DEFAULT 0,
    GROSS_AMOUNT                DOUBLE DEFAULT 0,
    RECORD_MODIFY_DATE          TIMESTAMP,
    RECORD_DELETED              INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE POP_ITEM (
    ITEM_ID                     INTEGER NOT NULL PRIMARY KEY,
    ORDER_NUMBER                INTEGER NOT NULL,
    ITEM_NUMBER                 INTEGER NOT NULL,
    STOCK_CODE                  VARCHAR(30),
    DESCRIPTION                 VARCHAR(60),
    QUANTITY                    DOUBLE DEFAULT 0,
    UNIT_PRICE                  DOUBLE DEFAULT 0,
    NET_AMOUNT                  DOUBLE DEFAULT 0,
    TAX_AMOUNT                  DOUBLE DEFAULT 0,
    TAX_CODE                    VARCHAR(4),
    NOMINAL_CODE                VARCHAR(8),
    FULL_NET                    DOUBLE,
    DISCOUNT_AMOUNT             DOUBLE,
    ADD_DISC_RATE               DOUBLE,
    RECORD_MODIFY_DATE          TIMESTAMP
);

-- ---------------------------------------------------------------------------------------------
-- Sales invoices and credit notes, and their lines. Read as invoices (SageInvoice:
-- sage_invoice_number = INVOICE_NUMBER, sage_account_ref = ACCOUNT_REF, invoice_type from
-- INVOICE_TYPE_CODE, sage_deleted = RECORD_DELETED, items from INVOICE_ITEM; the other columns are
-- its JSON names), as invoice_postings (SageInvoicePosting: invoice_gross = GROSS_AMOUNT) and,
-- for the lines' texts, as invoice_line_texts (SageInvoiceLineText).
-- INVOICE_TYPE_CODE: 1 invoice (SI), 2 credit note (SC). POSTED_CODE: 0 not posted, 1 posted.
-- ---------------------------------------------------------------------------------------------
CREATE TABLE INVOICE (
    INVOICE_NUMBER              INTEGER NOT NULL PRIMARY KEY,
    INVOICE_TYPE_CODE           INTEGER NOT NULL DEFAULT 1,
    POSTED_CODE                 INTEGER NOT NULL DEFAULT 0,
    ACCOUNT_REF                 VARCHAR(8),
    INVOICE_DATE                DATE,
    DUE_DATE                    DATE,
    NET_AMOUNT                  DOUBLE DEFAULT 0,
    TAX_AMOUNT                  DOUBLE DEFAULT 0,
    GROSS_AMOUNT                DOUBLE DEFAULT 0,
    CARRIAGE_NET                DOUBLE DEFAULT 0,
    CARRIAGE_NOMINAL_CODE       VARCHAR(8),
    PAID_AMOUNT                 DOUBLE DEFAULT 0,
    OUTSTANDING_AMOUNT          DOUBLE DEFAULT 0,
    BILLING_NAME                VARCHAR(60),
    BILLING_ADDRESS_1           VARCHAR(60),
    BILLING_ADDRESS_2           VARCHAR(60),
    BILLING_ADDRESS_3           VARCHAR(60),
    BILLING_ADDRESS_4           VARCHAR(60),
    BILLING_ADDRESS_5           VARCHAR(60),
    DELIVERY_NAME               VARCHAR(60),
    DELIVERY_ADDRESS_1          VARCHAR(60),
    DELIVERY_ADDRESS_2          VARCHAR(60),
    DELIVERY_ADDRESS_3          VARCHAR(60),
    DELIVERY_ADDRESS_4          VARCHAR(60),
    DELIVERY_POSTCODE           VARCHAR(60),
    CUSTOMER_ORDER_NUMBER       VARCHAR(30),
    ORDER_NUMBER                VARCHAR(30),
    REFERENCE                   VARCHAR(30),
    NOTES                       VARCHAR(255),
    EORI_NUMBER                 VARCHAR(20),
    FINANCE_REFERENCE           VARCHAR(30),
    RECORD_MODIFY_DATE          TIMESTAMP,
    RECORD_DELETED              INTEGER NOT NULL DEFAULT 0,
    NAME                        VARCHAR(60)
);

-- TEXT, COMMENT_1 and COMMENT_2 are the line's own texts (invoice_line_texts).
CREATE TABLE INVOICE_ITEM (
    ITEM_ID                     INTEGER NOT NULL PRIMARY KEY,
    INVOICE_NUMBER              INTEGER NOT NULL,
    ITEM_NUMBER                 INTEGER NOT NULL,
    STOCK_CODE                  VARCHAR(30),
    DESCRIPTION                 VARCHAR(60),
    TEXT                        VARCHAR(255),
    COMMENT_1                   VARCHAR(60),
    COMMENT_2                   VARCHAR(60),
    QUANTITY                    DOUBLE DEFAULT 0,
    UNIT_PRICE                  DOUBLE DEFAULT 0,
    NET_AMOUNT                  DOUBLE DEFAULT 0,
    TAX_AMOUNT                  DOUBLE DEFAULT 0,
    TAX_CODE                    VARCHAR(4),
    NOMINAL_CODE                VARCHAR(8),
    FULL_NET                    DOUBLE,
    DISCOUNT_AMOUNT             DOUBLE,
    ADD_DISC_RATE               DOUBLE,
    RECORD_MODIFY_DATE          TIMESTAMP
);

-- ---------------------------------------------------------------------------------------------
-- Bill of materials: one row per component line of an assembly, already laid out as the
-- assembly's flat list (LEVEL, INDENT, SORT_ORDER). Read as bill_of_materials
-- (SageBillOfMaterials, one per ASSEMBLY_CODE, with SageBomComponent lines).
-- ---------------------------------------------------------------------------------------------
CREATE TABLE STOCK_COMP (
    COMP_ID                     INTEGER NOT NULL PRIMARY KEY,
    ASSEMBLY_CODE               VARCHAR(30) NOT NULL,
    ASSEMBLY_LEVEL              INTEGER NOT NULL DEFAULT 0,
    LEVEL                       INTEGER NOT NULL DEFAULT 1,
    INDENT                      INTEGER NOT NULL DEFAULT 0,
    SORT_ORDER                  INTEGER NOT NULL DEFAULT 0,
    COMPONENT_CODE              VARCHAR(30) NOT NULL,
    QUANTITY                    DOUBLE DEFAULT 1,
    RECORD_MODIFY_DATE          TIMESTAMP
);

-- ---------------------------------------------------------------------------------------------
-- Delivery addresses of customers and of suppliers. Read as sales_delivery_addresses and
-- purchase_delivery_addresses (SageDeliveryAddress, keyed ACCOUNT_REF:ADDRESS_REF).
-- ---------------------------------------------------------------------------------------------
CREATE TABLE SALES_DEL_ADDR (
    ADDRESS_REF                 INTEGER NOT NULL PRIMARY KEY,
    ACCOUNT_REF                 VARCHAR(8) NOT NULL,
    DESCRIPTION                 VARCHAR(60),
    NAME                        VARCHAR(60),
    ADDRESS_1                   VARCHAR(60),
    ADDRESS_2                   VARCHAR(60),
    ADDRESS_3                   VARCHAR(60),
    ADDRESS_4                   VARCHAR(60),
    ADDRESS_5                   VARCHAR(60),
    CONTACT_NAME                VARCHAR(30),
    TELEPHONE                   VARCHAR(30),
    EMAIL                       VARCHAR(255),
    IS_DEFAULT                  INTEGER NOT NULL DEFAULT 0,
    RECORD_MODIFY_DATE          TIMESTAMP,
    RECORD_DELETED              INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE PURCHASE_DEL_ADDR (
    ADDRESS_REF                 INTEGER NOT NULL PRIMARY KEY,
    ACCOUNT_REF                 VARCHAR(8) NOT NULL,
    DESCRIPTION                 VARCHAR(60),
    NAME                        VARCHAR(60),
    ADDRESS_1                   VARCHAR(60),
    ADDRESS_2                   VARCHAR(60),
    ADDRESS_3                   VARCHAR(60),
    ADDRESS_4                   VARCHAR(60),
    ADDRESS_5                   VARCHAR(60),
    CONTACT_NAME                VARCHAR(30),
    TELEPHONE                   VARCHAR(30),
    EMAIL                       VARCHAR(255),
    IS_DEFAULT                  INTEGER NOT NULL DEFAULT 0,
    RECORD_MODIFY_DATE          TIMESTAMP,
    RECORD_DELETED              INTEGER NOT NULL DEFAULT 0
);

-- ---------------------------------------------------------------------------------------------
-- Prices agreed with one customer for one product. Read as customer_prices (SageCustomerPrice).
-- ---------------------------------------------------------------------------------------------
CREATE TABLE CUSTOMER_PRICE (
    PRICE_ID                    INTEGER NOT NULL PRIMARY KEY,
    ACCOUNT_REF                 VARCHAR(8) NOT NULL,
    STOCK_CODE                  VARCHAR(30) NOT NULL,
    PRICE                       DOUBLE DEFAULT 0,
    DISCOUNT_RATE               DOUBLE DEFAULT 0,
    RECORD_MODIFY_DATE          TIMESTAMP
);

-- ---------------------------------------------------------------------------------------------
-- Product discount tables: one row per quantity break of a product (LEVEL 1 upwards; from
-- QUANTITY units on, DISCOUNT_RATE percent off). Read as product_discounts (SageProductDiscounts,
-- one per STOCK_CODE).
-- ---------------------------------------------------------------------------------------------
CREATE TABLE STOCK_DISCOUNT (
    DISCOUNT_ID                 INTEGER NOT NULL PRIMARY KEY,
    STOCK_CODE                  VARCHAR(30) NOT NULL,
    LEVEL                       INTEGER NOT NULL,
    QUANTITY                    DOUBLE DEFAULT 0,
    DISCOUNT_RATE               DOUBLE DEFAULT 0,
    RECORD_MODIFY_DATE          TIMESTAMP
);

-- ---------------------------------------------------------------------------------------------
-- The company's discount settings: one row. Read as discount_settings (SageDiscountSettings).
-- QUANTITY_DISCOUNTS: the product tables above apply; INVOICE_DISCOUNTS: a customer's
-- DISCOUNT_RATE applies to the invoice; DISCOUNT_DECIMALS: the places a discount rate keeps.
-- ---------------------------------------------------------------------------------------------
CREATE TABLE DISCOUNT_SETTINGS (
    SETTINGS_ID                 INTEGER NOT NULL PRIMARY KEY,
    QUANTITY_DISCOUNTS          INTEGER NOT NULL DEFAULT 0,
    INVOICE_DISCOUNTS           INTEGER NOT NULL DEFAULT 0,
    DISCOUNT_DECIMALS           INTEGER NOT NULL DEFAULT 2,
    RECORD_MODIFY_DATE          TIMESTAMP
);

-- ---------------------------------------------------------------------------------------------
-- Custom alerts: a message shown when a record is used. TYPE says what it hangs on: 0 a customer
-- (REFERENCE an ACCOUNT_REF), 2 a product (REFERENCE a STOCK_CODE). Read as custom_alerts_*.
-- ---------------------------------------------------------------------------------------------
CREATE TABLE CUSTOM_ALERT (
    ALERT_ID                    INTEGER NOT NULL PRIMARY KEY,
    TYPE                        INTEGER NOT NULL,
    REFERENCE                   VARCHAR(30) NOT NULL,
    MESSAGE                     VARCHAR(255),
    RECORD_MODIFY_DATE          TIMESTAMP
);
