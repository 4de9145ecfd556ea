/*
 * Describes one customer account record exchanged as JSON, and holds no logic of its own. Every
 * property carries both a Newtonsoft.Json JsonProperty and a System.Text.Json JsonPropertyName
 * with the same snake_case key, so either serializer reads and writes identical field names. Most
 * string properties start as an empty string, bools as false, and decimals as 0, so a key missing
 * from the input leaves those values instead of null. Nullable ints, decimals and dates keep null
 * for a missing or null key, which lets callers tell "not supplied" apart from zero.
 */
using System;
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace SageConnector.Common.Models
{
    /// <summary>
    /// The two attributes on each property must be changed together: renaming only one makes the
    /// two serializers disagree on the key, and a payload written by one would then lose that field
    /// when read by the other.
    /// </summary>
    public class SageCustomer
    {
        /// <summary>
        /// The same "sage_account_ref" key appears on SageInvoice, and it is the only shared field
        /// between the two models. Nothing here checks that an invoice's value matches an existing
        /// customer.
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

        /// <summary>
        /// Balance, CreditLimit and DiscountRate are non-nullable decimals, so an absent key gives
        /// 0 and a zero balance cannot be told apart from a missing one. An explicit JSON null here
        /// makes both serializers throw rather than fall back to 0.
        /// </summary>
        [JsonProperty("balance")]
        [JsonPropertyName("balance")]
        public decimal Balance { get; set; }

        [JsonProperty("credit_limit")]
        [JsonPropertyName("credit_limit")]
        public decimal CreditLimit { get; set; }

        [JsonProperty("discount_rate")]
        [JsonPropertyName("discount_rate")]
        public decimal DiscountRate { get; set; }

        /// <summary>
        /// Unlike its neighbours, PriceListRef has no initializer, so it is null on a new instance
        /// and after reading a payload that omits the key. Callers that assume an empty string must
        /// check for null here.
        /// </summary>
        [JsonProperty("price_list_ref")]
        [JsonPropertyName("price_list_ref")]
        public string PriceListRef { get; set; }

        /// <summary>
        /// OnHold and AccountOnHold (account_on_hold) are separate keys with no code linking them,
        /// so a payload can set one true and the other false.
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
        /// Analysis4 to Analysis6 are declared before Analysis1 to Analysis3. Reading matches keys
        /// by the attribute names, so this declaration order has no effect on which value lands in
        /// which property.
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

        /// <summary>
        /// CurrencyCode is an int?: null means the key was absent or null, while 0 is kept as a
        /// real value. A JSON number with a fraction, such as 1.5, cannot bind to an int and fails.
        /// </summary>
        [JsonProperty("currency_code")]
        [JsonPropertyName("currency_code")]
        public int? CurrencyCode { get; set; }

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

        /// <summary>
        /// ExtendedFields and RecordFields are plain bools that default to false. No code here
        /// reads them or changes how other properties are serialized.
        /// </summary>
        [JsonProperty("extended_fields")]
        [JsonPropertyName("extended_fields")]
        public bool ExtendedFields { get; set; }

        /// <summary>
        /// UkimsNumber, EoriNumber and VatNumber are free-text strings with no format check in this
        /// class.
        /// </summary>
        [JsonProperty("ukims_number")]
        [JsonPropertyName("ukims_number")]
        public string UkimsNumber { get; set; } = "";

        [JsonProperty("country_code")]
        [JsonPropertyName("country_code")]
        public string CountryCode { get; set; } = "";

        [JsonProperty("default_tax_code")]
        [JsonPropertyName("default_tax_code")]
        public string DefaultTaxCode { get; set; } = "";

        [JsonProperty("pricing_ref")]
        [JsonPropertyName("pricing_ref")]
        public string PricingRef { get; set; } = "";

        [JsonProperty("trade_contact")]
        [JsonPropertyName("trade_contact")]
        public string TradeContact { get; set; } = "";

        [JsonProperty("telephone_2")]
        [JsonPropertyName("telephone_2")]
        public string Telephone2 { get; set; } = "";

        [JsonProperty("website")]
        [JsonPropertyName("website")]
        public string Website { get; set; } = "";

        [JsonProperty("email_5")]
        [JsonPropertyName("email_5")]
        public string Email5 { get; set; } = "";

        [JsonProperty("email_6")]
        [JsonPropertyName("email_6")]
        public string Email6 { get; set; } = "";

        [JsonProperty("twitter_address")]
        [JsonPropertyName("twitter_address")]
        public string TwitterAddress { get; set; } = "";

        [JsonProperty("linkedin_address")]
        [JsonPropertyName("linkedin_address")]
        public string LinkedInAddress { get; set; } = "";

        [JsonProperty("facebook_address")]
        [JsonPropertyName("facebook_address")]
        public string FacebookAddress { get; set; } = "";

        [JsonProperty("vat_number")]
        [JsonPropertyName("vat_number")]
        public string VatNumber { get; set; } = "";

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

        /// <summary>
        /// These two flags default to false when absent. Nothing here ties them to DefaultTaxCode
        /// or DefaultNominalCode, so each flag and its code are stored independently.
        /// </summary>
        [JsonProperty("use_default_tax_for_sales")]
        [JsonPropertyName("use_default_tax_for_sales")]
        public bool UseDefaultTaxForSales { get; set; }

        [JsonProperty("use_default_nominal_for_sales")]
        [JsonPropertyName("use_default_nominal_for_sales")]
        public bool UseDefaultNominalForSales { get; set; }

        /// <summary>
        /// This nullable int group uses null for "not supplied." For example, SettlementDueDays of
        /// null differs from 0, which is kept as a supplied zero.
        /// </summary>
        [JsonProperty("department_number")]
        [JsonPropertyName("department_number")]
        public int? DepartmentNumber { get; set; }

        [JsonProperty("discount_type")]
        [JsonPropertyName("discount_type")]
        public int? DiscountType { get; set; }

        [JsonProperty("incoterms")]
        [JsonPropertyName("incoterms")]
        public int? Incoterms { get; set; }

        [JsonProperty("settlement_due_days")]
        [JsonPropertyName("settlement_due_days")]
        public int? SettlementDueDays { get; set; }

        /// <summary>
        /// SettlementDiscountRate and AveragePayDays are decimal? so a missing value stays null
        /// rather than becoming 0, unlike Balance and DiscountRate above.
        /// </summary>
        [JsonProperty("settlement_discount_rate")]
        [JsonPropertyName("settlement_discount_rate")]
        public decimal? SettlementDiscountRate { get; set; }

        [JsonProperty("payment_due_days")]
        [JsonPropertyName("payment_due_days")]
        public int? PaymentDueDays { get; set; }

        [JsonProperty("payment_due_from")]
        [JsonPropertyName("payment_due_from")]
        public int? PaymentDueFrom { get; set; }

        [JsonProperty("average_pay_days")]
        [JsonPropertyName("average_pay_days")]
        public decimal? AveragePayDays { get; set; }

        [JsonProperty("credit_ref")]
        [JsonPropertyName("credit_ref")]
        public string CreditRef { get; set; } = "";

        [JsonProperty("bureau_code")]
        [JsonPropertyName("bureau_code")]
        public int? BureauCode { get; set; }

        [JsonProperty("priority_customer")]
        [JsonPropertyName("priority_customer")]
        public bool PriorityCustomer { get; set; }

        [JsonProperty("credit_position_code")]
        [JsonPropertyName("credit_position_code")]
        public int? CreditPositionCode { get; set; }

        [JsonProperty("account_status_code")]
        [JsonPropertyName("account_status_code")]
        public int? AccountStatusCode { get; set; }

        /// <summary>
        /// AccountStatusText is stored independently of AccountStatusCode. Nothing here keeps the
        /// text in step with the numeric code.
        /// </summary>
        [JsonProperty("account_status_text")]
        [JsonPropertyName("account_status_text")]
        public string AccountStatusText { get; set; } = "";

        /// <summary>
        /// The date properties are DateTime? so an absent or null key gives null. System.Text.Json
        /// only accepts ISO 8601 date strings for DateTime, while Newtonsoft.Json accepts a wider
        /// range of formats, so the same non-ISO input can succeed under one serializer and fail
        /// under the other.
        /// </summary>
        [JsonProperty("account_opened_date")]
        [JsonPropertyName("account_opened_date")]
        public DateTime? AccountOpenedDate { get; set; }

        [JsonProperty("last_credit_review")]
        [JsonPropertyName("last_credit_review")]
        public DateTime? LastCreditReview { get; set; }

        [JsonProperty("next_credit_review")]
        [JsonPropertyName("next_credit_review")]
        public DateTime? NextCreditReview { get; set; }

        [JsonProperty("credit_applied_date")]
        [JsonPropertyName("credit_applied_date")]
        public DateTime? CreditAppliedDate { get; set; }

        [JsonProperty("credit_received_date")]
        [JsonPropertyName("credit_received_date")]
        public DateTime? CreditReceivedDate { get; set; }

        [JsonProperty("can_charge_credit")]
        [JsonPropertyName("can_charge_credit")]
        public bool CanChargeCredit { get; set; }

        /// <summary>
        /// DunsNumber is a string, so any leading zeros in the identifier survive a round trip.
        /// </summary>
        [JsonProperty("duns_number")]
        [JsonPropertyName("duns_number")]
        public string DunsNumber { get; set; } = "";

        [JsonProperty("credit_memo")]
        [JsonPropertyName("credit_memo")]
        public string CreditMemo { get; set; } = "";

        [JsonProperty("restrict_mailing")]
        [JsonPropertyName("restrict_mailing")]
        public bool RestrictMailing { get; set; }

        [JsonProperty("terms_agreed")]
        [JsonPropertyName("terms_agreed")]
        public bool TermsAgreed { get; set; }

        [JsonProperty("account_on_hold")]
        [JsonPropertyName("account_on_hold")]
        public bool AccountOnHold { get; set; }

        /// <summary>
        /// The bank block is all strings defaulting to empty. Keeping BankSortCode and
        /// BankAccountNumber as strings preserves leading zeros, such as "00123456", which a
        /// numeric type would reduce to 123456. BankAddress1 to BankAddress5 are five separate
        /// lines with no combined form.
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

        [JsonProperty("bank_sort_code")]
        [JsonPropertyName("bank_sort_code")]
        public string BankSortCode { get; set; } = "";

        [JsonProperty("bank_account_number")]
        [JsonPropertyName("bank_account_number")]
        public string BankAccountNumber { get; set; } = "";

        [JsonProperty("bacs_ref")]
        [JsonPropertyName("bacs_ref")]
        public string BacsRef { get; set; } = "";

        [JsonProperty("bank_iban")]
        [JsonPropertyName("bank_iban")]
        public string BankIban { get; set; } = "";

        [JsonProperty("bank_bic")]
        [JsonPropertyName("bank_bic")]
        public string BankBic { get; set; } = "";

        [JsonProperty("bank_roll_number")]
        [JsonPropertyName("bank_roll_number")]
        public string BankRollNumber { get; set; } = "";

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
        /// PaymentMethodId is an int? so null (not set) is distinct from a method id of 0.
        /// </summary>
        [JsonProperty("payment_method_id")]
        [JsonPropertyName("payment_method_id")]
        public int? PaymentMethodId { get; set; }

        [JsonProperty("online_receipts")]
        [JsonPropertyName("online_receipts")]
        public bool OnlineReceipts { get; set; }

        /// <summary>
        /// DdLastUpdated, DdMandateRef and DdMandateId are stored side by side with no rule linking
        /// them. A mandate reference can be present while the date is null.
        /// </summary>
        [JsonProperty("dd_last_updated")]
        [JsonPropertyName("dd_last_updated")]
        public DateTime? DdLastUpdated { get; set; }

        [JsonProperty("dd_mandate_ref")]
        [JsonPropertyName("dd_mandate_ref")]
        public string DdMandateRef { get; set; } = "";

        [JsonProperty("dd_mandate_id")]
        [JsonPropertyName("dd_mandate_id")]
        public string DdMandateId { get; set; } = "";

        [JsonProperty("record_fields")]
        [JsonPropertyName("record_fields")]
        public bool RecordFields { get; set; }

        /// <summary>
        /// SageDeleted is only a flag carried in the data. The record is still deserialized in full
        /// when it is true, and nothing in this class filters such records out.
        /// </summary>
        [JsonProperty("sage_deleted")]
        [JsonPropertyName("sage_deleted")]
        public bool SageDeleted { get; set; }

        [JsonProperty("letters_via_email")]
        [JsonPropertyName("letters_via_email")]
        public bool LettersViaEmail { get; set; }
    }
}
