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
-- Products. Object StockRecord.
-- ---------------------------------------------------------------------------------------------
CREATE TABLE STOCK (
    STOCK_CODE                  VARCHAR(30) NOT NULL PRIMARY KEY,
    DESCRIPTION                 VARCHAR(60),
    SALES_PRICE                 DOUBLE DEFAULT 0,
    QTY_IN_STOCK                DOUBLE DEFAULT 0,
    RECORD_MODIFY_DATE          TIMESTAMP,
    RECORD_DELETED              INTEGER NOT NULL DEFAULT 0
);

-- ---------------------------------------------------------------------------------------------
-- Customers. Object SalesRecord.
-- ---------------------------------------------------------------------------------------------
CREATE TABLE SALES_LEDGER (
    ACCOUNT_REF                 VARCHAR(8) NOT NULL PRIMARY KEY,
    NAME                        VARCHAR(60),
    CONTACT_NAME                VARCHAR(30),
    EMAIL                       VARCHAR(255),
    BALANCE                     DOUBLE DEFAULT 0,
    CREDIT_LIMIT                DOUBLE DEFAULT 0,
    RECORD_MODIFY_DATE          TIMESTAMP,
    RECORD_DELETED              INTEGER NOT NULL DEFAULT 0
);

-- ---------------------------------------------------------------------------------------------
-- Suppliers. Object PurchaseRecord.
-- ---------------------------------------------------------------------------------------------
CREATE TABLE PURCHASE_LEDGER (
    ACCOUNT_REF                 VARCHAR(8) NOT NULL PRIMARY KEY,
    NAME                        VARCHAR(60),
    CONTACT_NAME                VARCHAR(30),
    EMAIL                       VARCHAR(255),
    BALANCE                     DOUBLE DEFAULT 0,
    RECORD_MODIFY_DATE          TIMESTAMP,
    RECORD_DELETED              INTEGER NOT NULL DEFAULT 0
);

-- ---------------------------------------------------------------------------------------------
-- Nominal accounts. Object NominalRecord.
-- ---------------------------------------------------------------------------------------------
CREATE TABLE NOMINAL_LEDGER (
    ACCOUNT_REF                 VARCHAR(8) NOT NULL PRIMARY KEY,
    NAME                        VARCHAR(60),
    BALANCE                     DOUBLE DEFAULT 0,
    RECORD_MODIFY_DATE          TIMESTAMP,
    RECORD_DELETED              INTEGER NOT NULL DEFAULT 0
);

-- ---------------------------------------------------------------------------------------------
-- Audit trail headers, one row per transaction. Object HeaderData.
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
