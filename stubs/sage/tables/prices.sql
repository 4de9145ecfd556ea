-- Stand-in for the accounting package's price lists, for local runs and tests. make-company.sh
-- loads this after schema.sql and demo.sql.

-- ---------------------------------------------------------------------------------------------
-- Price list headers. Object PriceListRecord. A list's prices are the PRICE rows of TYPE 'C'
-- whose PRICING_REF is its PRICE_LIST_REF; a customer is on a list by SALES_LEDGER.PRICE_LIST_REF
-- ('ND': no defined list). CURRENCY is the currency as the engine numbers it; STATIC_PRICES 0/1.
-- ---------------------------------------------------------------------------------------------
CREATE TABLE PRICE_LIST (
    PRICE_LIST_REF              VARCHAR(8) NOT NULL PRIMARY KEY,
    DESCRIPTION                 VARCHAR(60),
    CURRENCY                    INTEGER DEFAULT 1,
    STATIC_PRICES               INTEGER NOT NULL DEFAULT 0,
    LAST_UPDATED                TIMESTAMP,
    RECORD_MODIFY_DATE          TIMESTAMP
);

INSERT INTO PRICE_LIST VALUES
    ('TRADE', 'Trade prices', 1, 0, '2025-05-01 09:00:00', '2025-05-01 09:00:00');
