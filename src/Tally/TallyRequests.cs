using System.Globalization;
using System.Security;

namespace TallyConnector.Tally;

/// <summary>
/// The XML request envelopes sent to Tally: the company list, company details, report exports and
/// TDL collections of masters and vouchers, each optionally filtered by a formula.
/// </summary>
public static class TallyRequests
{
    // yyyyMMdd is what Tally recognises as a date in the SVFROMDATE/SVTODATE statics.
    public static string TallyDate(DateOnly d) => d.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

    // Between quotes, however, Tally reads $$Date:"…" strictly: a date per its date format
    // ("13-Apr-2025"). Hand it yyyyMMdd and it refuses the whole formula, and the collection
    // filtered by it comes back empty.
    private static string TdlDate(DateOnly d) =>
        d.ToString("d-MMM-yyyy", CultureInfo.InvariantCulture);

    // Company names go inside element text; Tally resolves "R &amp; D" to "R & D" on the far end.
    private static string Esc(string s) => SecurityElement.Escape(s) ?? string.Empty;

    // SVCURRENTCOMPANY is what scopes a collection to one company; leave it out (PPCompanyList)
    // when asking Tally which companies exist at all.
    private static string StaticVars(string company, string extra = "")
    {
        // A blank or whitespace company drops SVCURRENTCOMPANY entirely, which is how
        // CompanyCounters reaches every open company rather than one.
        string co = string.IsNullOrWhiteSpace(company) ? string.Empty
                  : $"<SVCURRENTCOMPANY>{Esc(company)}</SVCURRENTCOMPANY>";
        return $@"<STATICVARIABLES>
          <SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>
          {co}
          {extra}
        </STATICVARIABLES>";
    }

    /// <summary>
    /// The filter formula is named after the collection id, so two collections built here never
    /// share a formula name; with no formula, neither the FILTER nor the SYSTEM element is written.
    /// </summary>
    private static string Collection(string id, string type, string company, string[] fetch, string? filterFormula = null)
    {
        string filter = id + "Filter";
        string filterAttr = filterFormula == null ? string.Empty : $"<FILTER>{filter}</FILTER>";
        // The formula is escaped as element text, so operators like < and > and any quotes reach
        // Tally as entities and are read back as written.
        string filterSys = filterFormula == null ? string.Empty
            : $"<SYSTEM TYPE=\"Formulae\" NAME=\"{filter}\">{Esc(filterFormula)}</SYSTEM>";
        return $@"<ENVELOPE>
  <HEADER>
    <VERSION>1</VERSION>
    <TALLYREQUEST>Export</TALLYREQUEST>
    <TYPE>Collection</TYPE>
    <ID>{id}</ID>
  </HEADER>
  <BODY>
    <DESC>
      {StaticVars(company)}
      <TDL>
        <TDLMESSAGE>
          <COLLECTION NAME=""{id}"" ISMODIFY=""No"" ISFIXED=""No"" ISINITIALIZE=""Yes"" ISOPTION=""No"" ISINTERNAL=""No"">
            <TYPE>{type}</TYPE>
            <FETCH>{string.Join(",", fetch)}</FETCH>
            {filterAttr}
          </COLLECTION>
          {filterSys}
        </TDLMESSAGE>
      </TDL>
    </DESC>
  </BODY>
</ENVELOPE>";
    }

    // The <NATIVEMETHOD> entries inside the COLLECTION name the company fields to return.
    public static string CompanyList() => @"<ENVELOPE>
  <HEADER>
    <VERSION>1</VERSION>
    <TALLYREQUEST>Export</TALLYREQUEST>
    <TYPE>Collection</TYPE>
    <ID>PPCompanyList</ID>
  </HEADER>
  <BODY>
    <DESC>
      <STATICVARIABLES><SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT></STATICVARIABLES>
      <TDL>
        <TDLMESSAGE>
          <COLLECTION NAME=""PPCompanyList"" ISMODIFY=""No"">
            <TYPE>Company</TYPE>
            <NATIVEMETHOD>Name</NATIVEMETHOD>
            <NATIVEMETHOD>StartingFrom</NATIVEMETHOD>
            <NATIVEMETHOD>EndingAt</NATIVEMETHOD>
            <NATIVEMETHOD>GUID</NATIVEMETHOD>
            <NATIVEMETHOD>MailingName</NATIVEMETHOD>
            <NATIVEMETHOD>Address</NATIVEMETHOD>
            <NATIVEMETHOD>StateName</NATIVEMETHOD>
            <NATIVEMETHOD>GSTRegistrationNumber</NATIVEMETHOD>
            <NATIVEMETHOD>PinCode</NATIVEMETHOD>
            <NATIVEMETHOD>Email</NATIVEMETHOD>
          </COLLECTION>
        </TDLMESSAGE>
      </TDL>
    </DESC>
  </BODY>
</ENVELOPE>";

    /// <summary>
    /// An Object export addresses one company by name in the header, so no SVCURRENTCOMPANY is
    /// needed; the name is escaped like any other element text.
    /// </summary>
    public static string CompanyDetails(string company) => $@"<ENVELOPE>
  <HEADER>
    <VERSION>1</VERSION>
    <TALLYREQUEST>Export</TALLYREQUEST>
    <TYPE>Object</TYPE>
    <SUBTYPE>Company</SUBTYPE>
    <ID TYPE=""Name"">{Esc(company)}</ID>
  </HEADER>
  <BODY>
    <DESC>
      <STATICVARIABLES><SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT></STATICVARIABLES>
      <FETCHLIST>
        <FETCH>Name</FETCH>
        <FETCH>Address</FETCH>
        <FETCH>PinCode</FETCH>
        <FETCH>StateName</FETCH>
        <FETCH>Email</FETCH>
        <FETCH>PhoneNumber</FETCH>
        <FETCH>MobileNumbers</FETCH>
        <FETCH>GSTRegistrationNumber</FETCH>
        <FETCH>GSTRegistrationDetails</FETCH>
      </FETCHLIST>
    </DESC>
  </BODY>
</ENVELOPE>";

    // Data exports run a Report object by ID, optionally with a fetch list asking for Name.
    public static string DataExport(string reportId, string company, bool withFetchList) => $@"<ENVELOPE>
  <HEADER>
    <VERSION>1</VERSION>
    <TALLYREQUEST>Export</TALLYREQUEST>
    <TYPE>Data</TYPE>
    <ID>{Esc(reportId)}</ID>
  </HEADER>
  <BODY>
    <DESC>
      {StaticVars(company)}
      {(withFetchList ? "<FETCHLIST><FETCH>Name</FETCH></FETCHLIST>" : string.Empty)}
    </DESC>
  </BODY>
</ENVELOPE>";

    // A collection of any Tally type, asked for with the fields given by the caller.
    public static string ProbeCollection(string company, string type, string[] fetch) =>
        Collection("PPProbe", type, company, fetch);

    // ----- collections -------------------------------------------------------------------------

    public static string CompanyCounters() => Collection("PPCounters", "Company", string.Empty,
        new[] { "Name", "AltMstID", "AltVchID" });

    public static string Groups(string company) => Collection("PPGroups", "Group", company,
        new[] { "Name", "Parent", "IsRevenue", "IsDeemedPositive", "AffectsGrossProfit", "AlterID",
                "OpeningBalance", "ClosingBalance" });

    public static string LedgerBalances(string company) => Collection("PPLedgerBalances", "Ledger", company,
        new[] { "Name", "ClosingBalance" });

    /// <summary>
    /// A positive AlterID asks only for ledgers changed after it, e.g. 1200 fetches AlterID 1201
    /// onward; zero or less fetches them all.
    /// </summary>
    public static string Ledgers(string company, long sinceAlterId = 0) => Collection("PPLedgers", "Ledger", company,
        new[] { "Name", "Parent", "OpeningBalance", "ClosingBalance", "PartyGSTIN", "LedgerPhone",
                "LedgerMobile", "Email", "Address", "LedStateName", "CreditLimit", "BillCreditPeriod",
                "IsBillWiseOn", "AlterID", "GSTDutyHead" },
        sinceAlterId > 0 ? $"$AlterID > {sinceAlterId}" : null);

    // CLOSINGBALANCE on a stock item is the quantity held; rate and value sit alongside it.
    public static string StockItems(string company, long sinceAlterId = 0) => Collection("PPStockItems", "StockItem", company,
        new[] { "Name", "Parent", "Category", "BaseUnits", "ClosingBalance", "ClosingRate", "ClosingValue",
                "ReorderBase", "HSNCode", "GSTRate", "AlterID", "HSNDetails.ApplicableFrom", "HSNDetails.HSNCode",
                "GSTDetails.ApplicableFrom", "GSTDetails.RateDetails.GSTRateDutyHead",
                "GSTDetails.RateDetails.GSTRate" },
        sinceAlterId > 0 ? $"$AlterID > {sinceAlterId}" : null);

    // The lighter sibling of StockItems: quantity, rate and value only, for every item.
    public static string StockBalances(string company) => Collection("PPStockBalances", "StockItem", company,
        new[] { "Name", "ClosingBalance", "ClosingRate", "ClosingValue" });

    // Stock groups carry HSN and GST rate details of their own.
    public static string StockGroups(string company) => Collection("PPStockGroups", "StockGroup", company,
        new[] { "Name", "Parent", "AlterID", "HSNCode", "GSTRate",
                "HSNDetails.ApplicableFrom", "HSNDetails.HSNCode",
                "GSTDetails.ApplicableFrom", "GSTDetails.RateDetails.GSTRateDutyHead",
                "GSTDetails.RateDetails.GSTRate" });

    public static string VoucherTypes(string company) => Collection("PPVoucherTypes", "VoucherType", company,
        new[] { "Name", "Parent", "IsDeemedPositive", "AlterID" });

    public static string Godowns(string company) => Collection("PPGodowns", "Godown", company, new[] { "Name", "Parent" });

    // The voucher fields read, including every ledger and inventory line.
    private static readonly string[] VoucherFields =
    {
        "Date", "EffectiveDate", "VoucherNumber", "VoucherTypeName", "PartyLedgerName", "Narration",
        "Reference", "Amount", "GUID", "AlterID", "IsCancelled", "IsInvoice",
        "CmpGSTIN", "IRN", "IRNAckNo", "IRNAckDate",
        "EWayBillDetails.BillNumber", "EWayBillDetails.BillDate",
        "AllLedgerEntries.LedgerName", "AllLedgerEntries.Amount", "AllLedgerEntries.IsDeemedPositive",
        // The same ledger lines as AllLedgerEntries, but under the name LedgerEntries.
        "LedgerEntries.LedgerName", "LedgerEntries.Amount", "LedgerEntries.IsDeemedPositive",
        "AllInventoryEntries.StockItemName", "AllInventoryEntries.ActualQty", "AllInventoryEntries.BilledQty",
        "AllInventoryEntries.Rate", "AllInventoryEntries.Amount", "AllInventoryEntries.GodownName",
        // The godown named on a line's batch allocations.
        "AllInventoryEntries.BatchAllocations.GodownName",
        "AllInventoryEntries.Discount", "AllInventoryEntries.BasicUserDescription",
        "AllInventoryEntries.AccountingAllocations.LedgerName", "AllInventoryEntries.AccountingAllocations.Amount",
        "AllInventoryEntries.AccountingAllocations.IsDeemedPositive",
    };

    /// <summary>
    /// Both bounds are sent twice: as yyyyMMdd statics and again, in Tally's d-MMM-yyyy form,
    /// inside the filter formula, and the two must stay in their own formats. The filter is
    /// inclusive at both ends.
    /// </summary>
    public static string Vouchers(string company, DateOnly from, DateOnly to) => $@"<ENVELOPE>
  <HEADER>
    <VERSION>1</VERSION>
    <TALLYREQUEST>Export</TALLYREQUEST>
    <TYPE>Collection</TYPE>
    <ID>PPVouchers</ID>
  </HEADER>
  <BODY>
    <DESC>
      {StaticVars(company, $"<SVFROMDATE TYPE=\"Date\">{TallyDate(from)}</SVFROMDATE>\n        <SVTODATE TYPE=\"Date\">{TallyDate(to)}</SVTODATE>")}
      <TDL>
        <TDLMESSAGE>
          <COLLECTION NAME=""PPVouchers"" ISMODIFY=""No"" ISFIXED=""No"" ISINITIALIZE=""Yes"" ISOPTION=""No"" ISINTERNAL=""No"">
            <TYPE>Voucher</TYPE>
            <FETCH>{string.Join(",", VoucherFields)}</FETCH>
            <FILTER>PPVoucherDates</FILTER>
          </COLLECTION>
          <SYSTEM TYPE=""Formulae"" NAME=""PPVoucherDates"">$Date &gt;= $$Date:""{TdlDate(from)}"" AND $Date &lt;= $$Date:""{TdlDate(to)}""</SYSTEM>
        </TDLMESSAGE>
      </TDL>
    </DESC>
  </BODY>
</ENVELOPE>";

    public static string PartyLedger(string company, string name)
    {
        // A name with a double quote would end the formula's string early, so no request is built
        // and the caller gets null instead of a string.
        if (name.Contains('"')) return null; // can't splice into the formula; no useful query to run
        return Collection("PPPartyLedger", "Ledger", company,
            new[] { "Name", "Parent", "PartyGSTIN", "Address", "LedStateName", "IsBillWiseOn", "MailingName", "GSTRegistrationType", "CountryOfResidence", "PinCode" },
            $"$Name = \"{name}\"");
    }

    /// <summary>
    /// Only bills still carrying a balance come back; fully settled bills are filtered out by
    /// Tally.
    /// </summary>
    public static string Bills(string company) => Collection("PPBills", "Bills", company,
        new[] { "Name", "Parent", "BillDate", "OpeningBalance", "ClosingBalance", "BillCreditPeriod" },
        "$ClosingBalance != 0");

    /// <summary>
    /// Sales vouchers on or after the given date, e.g. from 1 April 2025 the formula reads $Date
    /// &gt;= $$Date:"1-Apr-2025".
    /// </summary>
    public static string SalesNumbering(string company, DateOnly from) => Collection("PPSalesNumbering", "Voucher", company,
        new[] { "VoucherNumber", "VoucherTypeName", "MasterID", "Date", "GSTRegistration", "CMPGSTIN", "CMPGSTState", "CMPGSTRegistrationType" },
        $"$$IsSales:$VoucherTypeName AND $Date >= $$Date:\"{TdlDate(from)}\"");
}
