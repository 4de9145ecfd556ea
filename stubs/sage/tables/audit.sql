-- Stand-in for the accounting package's audit ledgers, for local runs and tests: the VAT audit,
-- the stock movements, the audit journal and the allocation (usage) records, with demo rows.
-- make-company.sh loads this after schema.sql and demo.sql.
--
-- AUDIT_VAT, STOCK_TRAN and AUDIT_JOURNAL are banded by TRAN_NUMBER in 10,000-key bands, each band
-- the half-open range lo <= TRAN_NUMBER < lo + 10000. The rows below sit on both sides of the
-- 10,000 edge, and some are deleted (RECORD_DELETED = 1, DELETED_FLAG = 1 for the journal), so the
-- band and deleted-row rules have something to act on. Columns are the lower-cased JSON names of
-- the models the reads fill; RECORD_MODIFY_DATE is sent as sage_modified_at. These rows are input
-- for local runs, not answers.

-- ---------------------------------------------------------------------------------------------
-- VAT audit, one row per VAT-bearing split. Read banded as audit_vat (SageAuditVat) and since a
-- modify date as vat_audit (SageVatAudit). Header details (TYPE, ACCOUNT_REF, BANK_CODE, USER_NAME,
-- ...) and the names of the VAT box, VAT transaction and flag are carried on the row itself.
-- RAW_DATA is the row's JSON blob; vat_audit takes its "uuid".
-- ---------------------------------------------------------------------------------------------
CREATE TABLE AUDIT_VAT (
    TRAN_NUMBER                 INTEGER NOT NULL PRIMARY KEY,
    HEADER_NUMBER               INTEGER NOT NULL,
    SPLIT_NUMBER                INTEGER NOT NULL DEFAULT 0,
    TYPE                        VARCHAR(2) NOT NULL,
    ACCOUNT_REF                 VARCHAR(8),
    NOMINAL_CODE                VARCHAR(8),
    BANK_CODE                   VARCHAR(8),
    DATE                        DATE,
    DATE_ENTERED                DATE,
    DETAILS                     VARCHAR(60),
    INV_REF                     VARCHAR(30),
    EXTRA_REF                   VARCHAR(30),
    USER_NAME                   VARCHAR(30),
    DEPT_NUMBER                 INTEGER DEFAULT 0,
    DEPT_NAME                   VARCHAR(60),
    FUND_ID                     INTEGER DEFAULT 0,
    TAX_CODE                    VARCHAR(4),
    AMOUNT                      DOUBLE DEFAULT 0,
    AMOUNT_INVOICE              DOUBLE DEFAULT 0,
    AMOUNT_CREDIT               DOUBLE DEFAULT 0,
    AMOUNT_BANK                 DOUBLE DEFAULT 0,
    AMOUNT_JOURNAL              DOUBLE DEFAULT 0,
    VAT_BOX                     INTEGER DEFAULT 0,
    VAT_BOX_NAME                VARCHAR(60),
    VAT_TRAN                    INTEGER DEFAULT 0,
    VAT_TRAN_NAME               VARCHAR(60),
    VAT_INCLUDE                 INTEGER NOT NULL DEFAULT 1,
    VAT_FLAG_CODE               INTEGER DEFAULT 0,
    VAT_FLAG                    VARCHAR(30),
    VAT_RECONCILED_DATE         DATE,
    VAT_LEDGER_RETURN_ID        INTEGER DEFAULT 0,
    RTD_FLAG                    VARCHAR(1),
    OSS_REPORTING_TYPE          INTEGER DEFAULT 0,
    OSS_COUNTRY_OF_VAT          VARCHAR(2),
    RAW_DATA                    TEXT,
    DELETED_FLAG                INTEGER NOT NULL DEFAULT 0,
    DELETED_DATE                DATE,
    RECORD_MODIFY_DATE          TIMESTAMP,
    RECORD_DELETED              INTEGER NOT NULL DEFAULT 0
);

INSERT INTO AUDIT_VAT (TRAN_NUMBER, HEADER_NUMBER, SPLIT_NUMBER, TYPE, ACCOUNT_REF, NOMINAL_CODE, BANK_CODE,
                       DATE, DATE_ENTERED, DETAILS, INV_REF, EXTRA_REF, USER_NAME, DEPT_NUMBER, DEPT_NAME,
                       FUND_ID, TAX_CODE, AMOUNT, AMOUNT_INVOICE, AMOUNT_CREDIT, AMOUNT_BANK, AMOUNT_JOURNAL,
                       VAT_BOX, VAT_BOX_NAME, VAT_TRAN, VAT_TRAN_NAME, VAT_INCLUDE, VAT_FLAG_CODE, VAT_FLAG,
                       VAT_RECONCILED_DATE, VAT_LEDGER_RETURN_ID, RTD_FLAG, OSS_REPORTING_TYPE,
                       OSS_COUNTRY_OF_VAT, RAW_DATA, DELETED_FLAG, DELETED_DATE, RECORD_MODIFY_DATE,
                       RECORD_DELETED) VALUES
    (1,     1, 1, 'SI', 'ABS001', '4000', '1200', '2025-03-12', '2025-03-12', 'Invoice 1001', '1001', NULL, 'MANAGER', 1, 'Sales',
     0, 'T1', 208.40, 208.40, 0, 0, 0, 1, 'VAT due on sales', 1, 'Sales invoice', 1, 1, 'Reconciled',
     '2025-04-30', 3, 'R', 0, NULL, '{"uuid":"6f1c2a10-0001-4d2e-9a11-000000000001"}', 0, NULL, '2025-03-12 10:00:00', 0),
    (2,     2, 2, 'PI', 'FAS001', '5000', '1200', '2025-02-27', '2025-02-28', 'Bolts restock', 'FD-88', NULL, 'MANAGER', 0, NULL,
     0, 'T1', 70.00, 0, 0, 0, 0, 4, 'VAT reclaimed on purchases', 4, 'Purchase invoice', 1, 0, 'Unreconciled',
     NULL, 0, NULL, 0, NULL, '{"uuid":"6f1c2a10-0002-4d2e-9a11-000000000002"}', 0, NULL, '2025-02-27 12:00:00', 0),
    (3,     3, 3, 'SI', 'CAS003', '4000', '1200', '2024-12-20', '2024-12-20', 'Invoice 1002', '1002', NULL, 'SYNC', 0, NULL,
     0, 'T1', 53.00, 53.00, 0, 0, 0, 1, 'VAT due on sales', 1, 'Sales invoice', 1, 0, 'Unreconciled',
     NULL, 0, NULL, 0, NULL, NULL, 0, NULL, '2024-12-20 17:40:00', 0),
    (5,     5, 5, 'PI', 'TIM002', '5000', '1200', '2025-06-10', '2025-06-10', 'Oak boards (cancelled)', 'TW-310', NULL, 'MANAGER', 0, NULL,
     0, 'T1', 315.08, 0, 0, 0, 0, 4, 'VAT reclaimed on purchases', 4, 'Purchase invoice', 1, 0, 'Unreconciled',
     NULL, 0, NULL, 0, NULL, '{"uuid":"6f1c2a10-0005-4d2e-9a11-000000000005"}', 1, '2025-06-11', '2025-06-11 08:00:00', 1),
    (9999,  7, 7, 'SI', 'O''NEIL', '4000', '1200', '2025-05-05', '2025-05-05', 'Invoice 1003', '1003', 'PO 77', 'MANAGER', 0, NULL,
     0, 'T1', 16.66, 16.66, 0, 0, 0, 1, 'VAT due on sales', 1, 'Sales invoice', 1, 0, 'Unreconciled',
     NULL, 0, NULL, 0, NULL, NULL, 0, NULL, '2025-05-05 08:00:00', 0),
    (10000, 8, 8, 'SC', 'ABS001', '4000', '1200', '2025-06-20', '2025-06-20', 'Credit 1001A', '1001A', NULL, 'MANAGER', 1, 'Sales',
     0, 'T1', -20.00, 0, -20.00, 0, 0, 1, 'VAT due on sales', 2, 'Sales credit', 1, 0, 'Unreconciled',
     NULL, 0, NULL, 0, NULL, '{"uuid":"6f1c2a10-0008-4d2e-9a11-000000000008"}', 0, NULL, '2025-06-20 14:30:00', 0),
    (10002, 9, 9, 'BP', NULL, '7500', '1200', '2025-06-25', '2025-06-25', 'Stationery', 'BP-9', NULL, 'SYNC', 2, 'Office',
     0, 'T1', 4.00, 0, 0, 4.00, 0, 4, 'VAT reclaimed on purchases', 7, 'Bank payment', 1, 0, 'Unreconciled',
     NULL, 0, NULL, 0, NULL, NULL, 0, NULL, '2025-06-25 09:00:00', 0);

-- ---------------------------------------------------------------------------------------------
-- Stock movements, one row per movement. Read banded as stock_trans (SageStockTran).
-- TYPE: AI/AO adjustment in/out, GI/GO goods in/out, MI/MO movement in/out.
-- ---------------------------------------------------------------------------------------------
CREATE TABLE STOCK_TRAN (
    TRAN_NUMBER                 INTEGER NOT NULL PRIMARY KEY,
    STOCK_CODE                  VARCHAR(30) NOT NULL,
    TYPE                        VARCHAR(2) NOT NULL,
    DATE                        DATE,
    REFERENCE                   VARCHAR(30),
    REFERENCE_NUMERIC           INTEGER DEFAULT 0,
    DETAILS                     VARCHAR(60),
    QUANTITY                    DOUBLE DEFAULT 0,
    COST_PRICE                  DOUBLE DEFAULT 0,
    SALES_PRICE                 DOUBLE DEFAULT 0,
    QTY_USED                    DOUBLE DEFAULT 0,
    ARTEFACT_TYPE               INTEGER DEFAULT 0,
    GDN_NUMBER                  INTEGER DEFAULT 0,
    GRN_NUMBER                  INTEGER DEFAULT 0,
    RECORD_MODIFY_DATE          TIMESTAMP,
    RECORD_DELETED              INTEGER NOT NULL DEFAULT 0
);

INSERT INTO STOCK_TRAN (TRAN_NUMBER, STOCK_CODE, TYPE, DATE, REFERENCE, REFERENCE_NUMERIC, DETAILS, QUANTITY,
                        COST_PRICE, SALES_PRICE, QTY_USED, ARTEFACT_TYPE, GDN_NUMBER, GRN_NUMBER,
                        RECORD_MODIFY_DATE, RECORD_DELETED) VALUES
    (1,     'BOLT-M6',   'GI', '2025-02-27', 'GRN 41', 41, 'Bolts restock',       100, 3.50, 8.50,   0, 2, 0, 41, '2025-02-27 12:00:00', 0),
    (2,     'CHAIR-OAK', 'GO', '2025-03-12', '1001',  1001, 'Invoice 1001',      -4, 41.00, 89.00,  4, 1, 17, 0, '2025-03-12 10:00:00', 0),
    (3,     'LAMP-LED',  'AI', '2024-11-30', 'Stock take', 0, 'Count adjustment', 10, 9.80, 24.95,   0, 0, 0, 0, '2024-11-30 14:20:00', 0),
    (4,     'OLD-TABLE', 'AO', '2024-02-01', 'Write-off', 0, 'Discontinued',       -3, 20.00, 45.00,  3, 0, 0, 0, '2024-02-01 10:00:00', 1),
    (9998,  'DESK-120',  'GI', '2025-06-18', 'GRN 52', 52, 'Desks in',              5, 95.00, 179.99, 0, 2, 0, 52, '2025-06-18 11:05:00', 0),
    (10000, 'DESK-120',  'GO', '2025-06-20', '1004',  1004, 'Invoice 1004',       -1, 95.00, 179.99, 1, 1, 18, 0, '2025-06-20 14:30:00', 0),
    (10001, 'BOLT-M6',   'MO', '2025-06-21', 'MOV 3', 3, 'To van stock',          -20, 3.50, 8.50,  20, 0, 0, 0, '2025-06-21 07:45:00', 0);

-- ---------------------------------------------------------------------------------------------
-- Audit journal, one row per posted split. Read banded as audit_journals (SageAuditJournal);
-- a row with DELETED_FLAG = 1 is left out.
-- ---------------------------------------------------------------------------------------------
CREATE TABLE AUDIT_JOURNAL (
    TRAN_NUMBER                 INTEGER NOT NULL PRIMARY KEY,
    HEADER_NUMBER               INTEGER NOT NULL,
    SPLIT_NUMBER                INTEGER NOT NULL DEFAULT 0,
    TYPE                        VARCHAR(2) NOT NULL,
    ACCOUNT_REF                 VARCHAR(8),
    NOMINAL_CODE                VARCHAR(8),
    BANK_CODE                   VARCHAR(8),
    DATE                        DATE,
    DATE_ENTERED                DATE,
    DETAILS                     VARCHAR(60),
    INV_REF                     VARCHAR(30),
    TAX_CODE                    VARCHAR(4),
    AMOUNT                      DOUBLE DEFAULT 0,
    FOREIGN_AMOUNT              DOUBLE DEFAULT 0,
    DEPT_NUMBER                 INTEGER DEFAULT 0,
    DEPT_NAME                   VARCHAR(60),
    FUND_ID                     INTEGER DEFAULT 0,
    USER_NAME                   VARCHAR(30),
    RECORD_MODIFY_DATE          TIMESTAMP,
    DELETED_FLAG                INTEGER NOT NULL DEFAULT 0
);

INSERT INTO AUDIT_JOURNAL (TRAN_NUMBER, HEADER_NUMBER, SPLIT_NUMBER, TYPE, ACCOUNT_REF, NOMINAL_CODE, BANK_CODE,
                           DATE, DATE_ENTERED, DETAILS, INV_REF, TAX_CODE, AMOUNT, FOREIGN_AMOUNT,
                           DEPT_NUMBER, DEPT_NAME, FUND_ID, USER_NAME, RECORD_MODIFY_DATE, DELETED_FLAG) VALUES
    (1,     6, 1, 'JD', '5000', '5000', NULL, '2025-04-01', '2025-04-01', 'Opening stock journal', 'OPEN', 'T9', 100.00, 100.00, 0, NULL, 0, 'MANAGER', '2025-04-01 00:00:00', 0),
    (2,     6, 2, 'JC', '1001', '1001', NULL, '2025-04-01', '2025-04-01', 'Opening stock journal', 'OPEN', 'T9', 100.00, 100.00, 0, NULL, 0, 'MANAGER', '2025-04-01 00:00:00', 0),
    (3,     9, 3, 'JD', '7500', '7500', NULL, '2025-05-31', '2025-06-02', 'Accrual May',  'ACC5', 'T9', 250.00, 250.00, 2, 'Office', 0, 'SYNC', '2025-06-02 16:10:00', 0),
    (4,     9, 4, 'JC', '2109', '2109', NULL, '2025-05-31', '2025-06-02', 'Accrual May (reversed)', 'ACC5', 'T9', 250.00, 250.00, 2, 'Office', 0, 'SYNC', '2025-06-03 09:00:00', 1),
    (10000, 12, 10000, 'JD', '0030', '0030', '1200', '2025-06-30', '2025-07-01', 'Depreciation June', 'DEP6', 'T9', 75.25, 64.10, 1, 'Sales', 2, 'MANAGER', '2025-07-01 08:00:00', 0);

-- ---------------------------------------------------------------------------------------------
-- Allocations (usage records): one row each time an amount of one transaction is put against
-- another. Read since a modify date as sage_allocations (SageAllocation). TRAN_NUMBER is the
-- split allocated, CROSS_REF the split it was allocated against; TYPE is the allocating
-- transaction's type (SC credit, SR receipt, PP payment, ...).
-- ---------------------------------------------------------------------------------------------
CREATE TABLE AUDIT_USAGE (
    USAGE_NUMBER                INTEGER NOT NULL PRIMARY KEY,
    TRAN_NUMBER                 INTEGER NOT NULL,
    CROSS_REF                   INTEGER NOT NULL,
    TYPE                        VARCHAR(2) NOT NULL,
    ACCOUNT_REF                 VARCHAR(8),
    DATE                        DATE,
    REFERENCE                   VARCHAR(30),
    AMOUNT                      DOUBLE DEFAULT 0,
    RECORD_MODIFY_DATE          TIMESTAMP
);

INSERT INTO AUDIT_USAGE (USAGE_NUMBER, TRAN_NUMBER, CROSS_REF, TYPE, ACCOUNT_REF, DATE, REFERENCE, AMOUNT,
                         RECORD_MODIFY_DATE) VALUES
    (1, 1, 4,  'SR', 'ABS001', '2025-06-01', 'Payment received', 450.00, '2025-06-01 09:15:30'),
    (2, 2, 5,  'PP', 'FAS001', '2025-03-05', 'BACS 0305',        420.00, '2025-03-05 11:00:00'),
    (3, 1, 10000, 'SC', 'ABS001', '2025-06-20', 'Credit 1001A',    24.00, '2025-06-20 14:30:00'),
    (4, 3, 11, 'SR', 'CAS003', '2025-01-10', 'Cheque 301',       318.00, '2025-01-10 10:20:00');
