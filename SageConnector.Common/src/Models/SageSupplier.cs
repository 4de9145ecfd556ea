/*
 * Defines the shape of a supplier record, with one public read-write property per JSON key. Every
 * property carries both a Newtonsoft.Json JsonProperty and a System.Text.Json JsonPropertyName
 * attribute with the same snake_case name. Either serializer therefore reads and writes the same
 * keys, and callers can use whichever library they have. There are no methods and no validation.
 * Defaults come only from property initializers: empty strings for text, 1 for CurrencyCode, and
 * the language defaults for everything else.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace SageConnector.Common.Models
{
    /// <summary>
    /// A plain data holder. Its values come from a serializer or from a caller, and nothing here
    /// checks or reconciles them. For example, a Balance above CreditLimit, or OnHold set while
    /// InactiveFlag is false, is stored exactly as given.
    /// </summary>
    public class SageSupplier
    {
        /// <summary>
        /// Decimal keeps base-10 amounts exact, so 0.1 plus 0.2 gives 0.3 rather than a binary
        /// approximation. The type is not nullable, so a missing key leaves Balance at 0. An
        /// explicit JSON null cannot be stored in it, and both libraries reject that null by
        /// default instead of mapping it to 0.
        /// </summary>
        [JsonProperty("balance")]
        [JsonPropertyName("balance")]
        public decimal Balance { get; set; }

        /// <summary>
        /// Like Balance, a missing key reads as 0. That makes a record without a limit look the
        /// same as one with a limit of zero once deserialized.
        /// </summary>
        [JsonProperty("credit_limit")]
        [JsonPropertyName("credit_limit")]
        public decimal CreditLimit { get; set; }

        /// <summary>
        /// The boolean flags in this class are all non-nullable. A key that is absent deserializes
        /// as false, so an explicit false and an omitted flag cannot be told apart afterwards.
        /// </summary>
        [JsonProperty("on_hold")]
        [JsonPropertyName("on_hold")]
        public bool OnHold { get; set; }

        [JsonProperty("inactive_flag")]
        [JsonPropertyName("inactive_flag")]
        public bool InactiveFlag { get; set; }

        [JsonProperty("exclude_payment_reminders")]
        [JsonPropertyName("exclude_payment_reminders")]
        public bool ExcludePaymentReminders { get; set; }

        /// <summary>
        /// Typed as bool, so the JSON must carry true or false here, not an object or list of extra
        /// fields.
        /// </summary>
        [JsonProperty("extended_fields")]
        [JsonPropertyName("extended_fields")]
        public bool ExtendedFields { get; set; }

        [JsonProperty("letters_via_email")]
        [JsonPropertyName("letters_via_email")]
        public bool LettersViaEmail { get; set; }

        /// <summary>
        /// Nullable, unlike Balance and CreditLimit. A missing or null key stays null, so "no rate
        /// given" stays distinct from a rate of 0. Callers that do arithmetic must handle null
        /// first, for example with ?? 0.
        /// </summary>
        [JsonProperty("discount_rate")]
        [JsonPropertyName("discount_rate")]
        public decimal? DiscountRate { get; set; }

        [JsonProperty("use_default_nominal_for_purchases")]
        [JsonPropertyName("use_default_nominal_for_purchases")]
        public bool UseDefaultNominalForPurchases { get; set; }

        [JsonProperty("use_default_tax_for_purchases")]
        [JsonPropertyName("use_default_tax_for_purchases")]
        public bool UseDefaultTaxForPurchases { get; set; }

        /// <summary>
        /// This and the following int? members up to AccountStatus keep null when the key is
        /// absent. Their numbers are stored exactly as received, with no range check.
        /// </summary>
        [JsonProperty("department_number")]
        [JsonPropertyName("department_number")]
        public int? DepartmentNumber { get; set; }

        [JsonProperty("incoterms")]
        [JsonPropertyName("incoterms")]
        public int? Incoterms { get; set; }

        /// <summary>
        /// SettlementDueDays and SettlementDiscountRate are independent nullables. A record can
        /// carry one without the other, and no check ties them together.
        /// </summary>
        [JsonProperty("settlement_due_days")]
        [JsonPropertyName("settlement_due_days")]
        public int? SettlementDueDays { get; set; }

        [JsonProperty("settlement_discount_rate")]
        [JsonPropertyName("settlement_discount_rate")]
        public decimal? SettlementDiscountRate { get; set; }

        /// <summary>
        /// PaymentDueDays and PaymentDueFrom are both raw nullable ints. Nothing here combines them
        /// into a date.
        /// </summary>
        [JsonProperty("payment_due_days")]
        [JsonPropertyName("payment_due_days")]
        public int? PaymentDueDays { get; set; }

        [JsonProperty("payment_due_from")]
        [JsonPropertyName("payment_due_from")]
        public int? PaymentDueFrom { get; set; }

        [JsonProperty("bureau_code")]
        [JsonPropertyName("bureau_code")]
        public int? BureauCode { get; set; }

        [JsonProperty("credit_position")]
        [JsonPropertyName("credit_position")]
        public int? CreditPosition { get; set; }

        [JsonProperty("account_status")]
        [JsonPropertyName("account_status")]
        public int? AccountStatus { get; set; }

        [JsonProperty("priority_supplier")]
        [JsonPropertyName("priority_supplier")]
        public bool PrioritySupplier { get; set; }

        [JsonProperty("can_charge_credit")]
        [JsonPropertyName("can_charge_credit")]
        public bool CanChargeCredit { get; set; }

        [JsonProperty("restrict_mailing")]
        [JsonPropertyName("restrict_mailing")]
        public bool RestrictMailing { get; set; }

        [JsonProperty("terms_agreed")]
        [JsonPropertyName("terms_agreed")]
        public bool TermsAgreed { get; set; }

        /// <summary>
        /// Held as decimal? rather than int?, so a fractional average such as 12.5 survives a round
        /// trip. It stays null when the key is missing.
        /// </summary>
        [JsonProperty("average_pay_days")]
        [JsonPropertyName("average_pay_days")]
        public decimal? AveragePayDays { get; set; }

        /// <summary>
        /// Stored as a nullable int; null means the key was absent or null in the JSON.
        /// </summary>
        [JsonProperty("payment_method_id")]
        [JsonPropertyName("payment_method_id")]
        public int? PaymentMethodId { get; set; }

        [JsonProperty("online_payments")]
        [JsonPropertyName("online_payments")]
        public bool OnlinePayments { get; set; }

        /// <summary>
        /// Only a flag carried with the data. Setting it does not remove the object or filter it
        /// out of any collection in this class.
        /// </summary>
        [JsonProperty("sage_deleted")]
        [JsonPropertyName("sage_deleted")]
        public bool SageDeleted { get; set; }

        /// <summary>
        /// Text properties start as "" rather than null. A fresh instance, or one whose JSON lacks
        /// the key, can be read without null checks. An explicit null in the JSON still overwrites
        /// the initializer, so null remains possible after deserialization.
        /// </summary>
        [JsonProperty("sage_account_ref")]
        [JsonPropertyName("sage_account_ref")]
        public string SageAccountRef { get; set; } = "";

        [JsonProperty("name")]
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonProperty("contact_name")]
        [JsonPropertyName("contact_name")]
        public string ContactName { get; set; } = "";

        [JsonProperty("address_1")]
        [JsonPropertyName("address_1")]
        public string Address1 { get; set; } = "";

        [JsonProperty("address_2")]
        [JsonPropertyName("address_2")]
        public string Address2 { get; set; } = "";

        [JsonProperty("city")]
        [JsonPropertyName("city")]
        public string City { get; set; } = "";

        [JsonProperty("county")]
        [JsonPropertyName("county")]
        public string County { get; set; } = "";

        [JsonProperty("postcode")]
        [JsonPropertyName("postcode")]
        public string Postcode { get; set; } = "";

        [JsonProperty("telephone")]
        [JsonPropertyName("telephone")]
        public string Telephone { get; set; } = "";

        [JsonProperty("fax")]
        [JsonPropertyName("fax")]
        public string Fax { get; set; } = "";

        [JsonProperty("email")]
        [JsonPropertyName("email")]
        public string Email { get; set; } = "";

        [JsonProperty("website")]
        [JsonPropertyName("website")]
        public string Website { get; set; } = "";

        [JsonProperty("vat_number")]
        [JsonPropertyName("vat_number")]
        public string VatNumber { get; set; } = "";

        /// <summary>
        /// Analysis4 to Analysis6 are declared before Analysis1 to Analysis3. Matching on read is
        /// by key name, so the declaration order does not affect which value lands in which
        /// property.
        /// </summary>
        [JsonProperty("analysis_4")]
        [JsonPropertyName("analysis_4")]
        public string Analysis4 { get; set; } = "";

        [JsonProperty("analysis_5")]
        [JsonPropertyName("analysis_5")]
        public string Analysis5 { get; set; } = "";

        [JsonProperty("analysis_6")]
        [JsonPropertyName("analysis_6")]
        public string Analysis6 { get; set; } = "";

        [JsonProperty("company_reg_number")]
        [JsonPropertyName("company_reg_number")]
        public string CompanyRegNumber { get; set; } = "";

        [JsonProperty("email_2")]
        [JsonPropertyName("email_2")]
        public string Email2 { get; set; } = "";

        [JsonProperty("email_3")]
        [JsonPropertyName("email_3")]
        public string Email3 { get; set; } = "";

        [JsonProperty("email_4")]
        [JsonPropertyName("email_4")]
        public string Email4 { get; set; } = "";

        [JsonProperty("ukims_number")]
        [JsonPropertyName("ukims_number")]
        public string UkimsNumber { get; set; } = "";

        /// <summary>
        /// Kept as free text with no length or format check. Any value received is stored and
        /// written back unchanged.
        /// </summary>
        [JsonProperty("country_code")]
        [JsonPropertyName("country_code")]
        public string CountryCode { get; set; } = "";

        [JsonProperty("trade_contact")]
        [JsonPropertyName("trade_contact")]
        public string TradeContact { get; set; } = "";

        [JsonProperty("telephone_2")]
        [JsonPropertyName("telephone_2")]
        public string Telephone2 { get; set; } = "";

        [JsonProperty("email_5")]
        [JsonPropertyName("email_5")]
        public string Email5 { get; set; } = "";

        [JsonProperty("email_6")]
        [JsonPropertyName("email_6")]
        public string Email6 { get; set; } = "";

        [JsonProperty("twitter")]
        [JsonPropertyName("twitter")]
        public string Twitter { get; set; } = "";

        [JsonProperty("linkedin")]
        [JsonPropertyName("linkedin")]
        public string LinkedIn { get; set; } = "";

        [JsonProperty("facebook")]
        [JsonPropertyName("facebook")]
        public string Facebook { get; set; } = "";

        [JsonProperty("eori_number")]
        [JsonPropertyName("eori_number")]
        public string EoriNumber { get; set; } = "";

        [JsonProperty("analysis_1")]
        [JsonPropertyName("analysis_1")]
        public string Analysis1 { get; set; } = "";

        [JsonProperty("analysis_2")]
        [JsonPropertyName("analysis_2")]
        public string Analysis2 { get; set; } = "";

        [JsonProperty("analysis_3")]
        [JsonPropertyName("analysis_3")]
        public string Analysis3 { get; set; } = "";

        [JsonProperty("default_nominal_code")]
        [JsonPropertyName("default_nominal_code")]
        public string DefaultNominalCode { get; set; } = "";

        [JsonProperty("trading_terms")]
        [JsonPropertyName("trading_terms")]
        public string TradingTerms { get; set; } = "";

        [JsonProperty("credit_reference")]
        [JsonPropertyName("credit_reference")]
        public string CreditReference { get; set; } = "";

        [JsonProperty("duns_number")]
        [JsonPropertyName("duns_number")]
        public string DunsNumber { get; set; } = "";

        /// <summary>
        /// These date-like values are strings, not DateTime. Whatever text the source sends passes
        /// through unparsed, and sorting or comparing them works on characters, not on calendar
        /// order.
        /// </summary>
        [JsonProperty("account_opened")]
        [JsonPropertyName("account_opened")]
        public string AccountOpened { get; set; } = "";

        [JsonProperty("last_credit_review")]
        [JsonPropertyName("last_credit_review")]
        public string LastCreditReview { get; set; } = "";

        [JsonProperty("next_credit_review")]
        [JsonPropertyName("next_credit_review")]
        public string NextCreditReview { get; set; } = "";

        [JsonProperty("credit_application_date")]
        [JsonPropertyName("credit_application_date")]
        public string CreditApplicationDate { get; set; } = "";

        [JsonProperty("credit_received_date")]
        [JsonPropertyName("credit_received_date")]
        public string CreditReceivedDate { get; set; } = "";

        /// <summary>
        /// Bank details are stored as separate plain strings. Nothing here checks that they are
        /// consistent with each other, such as IBAN against sort code and account number.
        /// </summary>
        [JsonProperty("bank_name")]
        [JsonPropertyName("bank_name")]
        public string BankName { get; set; } = "";

        [JsonProperty("bank_address_1")]
        [JsonPropertyName("bank_address_1")]
        public string BankAddress1 { get; set; } = "";

        [JsonProperty("bank_address_2")]
        [JsonPropertyName("bank_address_2")]
        public string BankAddress2 { get; set; } = "";

        [JsonProperty("bank_address_3")]
        [JsonPropertyName("bank_address_3")]
        public string BankAddress3 { get; set; } = "";

        [JsonProperty("bank_address_4")]
        [JsonPropertyName("bank_address_4")]
        public string BankAddress4 { get; set; } = "";

        [JsonProperty("bank_address_5")]
        [JsonPropertyName("bank_address_5")]
        public string BankAddress5 { get; set; } = "";

        [JsonProperty("bank_account_name")]
        [JsonPropertyName("bank_account_name")]
        public string BankAccountName { get; set; } = "";

        /// <summary>
        /// Strings keep leading zeros. Stored as a number, a sort code of "012345" would come back
        /// as 12345.
        /// </summary>
        [JsonProperty("bank_sort_code")]
        [JsonPropertyName("bank_sort_code")]
        public string BankSortCode { get; set; } = "";

        /// <summary>
        /// Same reasoning as the sort code: text preserves leading zeros and any formatting exactly
        /// as sent.
        /// </summary>
        [JsonProperty("bank_account_number")]
        [JsonPropertyName("bank_account_number")]
        public string BankAccountNumber { get; set; } = "";

        [JsonProperty("bacs_ref")]
        [JsonPropertyName("bacs_ref")]
        public string BacsRef { get; set; } = "";

        /// <summary>
        /// Also plain text. No check-digit or length validation is done here.
        /// </summary>
        [JsonProperty("bank_iban")]
        [JsonPropertyName("bank_iban")]
        public string BankIban { get; set; } = "";

        [JsonProperty("bank_bic")]
        [JsonPropertyName("bank_bic")]
        public string BankBic { get; set; } = "";

        [JsonProperty("bank_roll_number")]
        [JsonPropertyName("bank_roll_number")]
        public string BankRollNumber { get; set; } = "";

        /// <summary>
        /// The three additional references are independent strings. An empty string means either
        /// "not sent" or "sent empty", since both end up as "".
        /// </summary>
        [JsonProperty("bank_additional_ref_1")]
        [JsonPropertyName("bank_additional_ref_1")]
        public string BankAdditionalRef1 { get; set; } = "";

        [JsonProperty("bank_additional_ref_2")]
        [JsonPropertyName("bank_additional_ref_2")]
        public string BankAdditionalRef2 { get; set; } = "";

        [JsonProperty("bank_additional_ref_3")]
        [JsonPropertyName("bank_additional_ref_3")]
        public string BankAdditionalRef3 { get; set; } = "";

        /// <summary>
        /// Free text, stored without trimming or a length limit.
        /// </summary>
        [JsonProperty("sage_memo")]
        [JsonPropertyName("sage_memo")]
        public string SageMemo { get; set; } = "";

        [JsonProperty("default_tax_code")]
        [JsonPropertyName("default_tax_code")]
        public string DefaultTaxCode { get; set; } = "";

        /// <summary>
        /// Unlike the other ints, this one is non-nullable and starts at 1 rather than 0. A new
        /// instance, or JSON without this key, ends up with 1. Any explicit number in the JSON
        /// replaces it, and a JSON null is rejected by default because the type cannot hold null.
        /// </summary>
        [JsonProperty("currency_code")]
        [JsonPropertyName("currency_code")]
        public int CurrencyCode { get; set; } = 1;
    }
}
