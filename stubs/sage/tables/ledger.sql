-- Stand-in for the accounting package's ledger postings, for local runs and tests: the splits of
-- the audit trail. make-company.sh loads this after schema.sql and demo.sql.

-- ---------------------------------------------------------------------------------------------
-- Audit trail splits, one row per line of a transaction in AUDIT_HEADER (HEADER_NUMBER =
-- TRAN_NUMBER). Written by the posting object TransactionPost with its header. TYPE is the split's
-- own type (JD/JC for a journal's debit and credit lines); NET_AMOUNT is positive, the type gives
-- the side.
-- ---------------------------------------------------------------------------------------------
CREATE TABLE AUDIT_SPLIT (
    SPLIT_NUMBER                INTEGER NOT NULL PRIMARY KEY,
    HEADER_NUMBER               INTEGER NOT NULL,
    TYPE                        VARCHAR(2) NOT NULL,
    ACCOUNT_REF                 VARCHAR(8),
    NOMINAL_CODE                VARCHAR(8),
    BANK_CODE                   VARCHAR(8),
    DATE                        DATE,
    DETAILS                     VARCHAR(60),
    INV_REF                     VARCHAR(30),
    TAX_CODE                    VARCHAR(4),
    NET_AMOUNT                  DOUBLE DEFAULT 0,
    TAX_AMOUNT                  DOUBLE DEFAULT 0,
    DEPT_NUMBER                 INTEGER DEFAULT 0,
    RECORD_MODIFY_DATE          TIMESTAMP,
    DELETED_FLAG                INTEGER NOT NULL DEFAULT 0
);

CREATE INDEX AUDIT_SPLIT_HEADER ON AUDIT_SPLIT (HEADER_NUMBER);
