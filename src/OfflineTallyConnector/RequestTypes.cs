/*
 * Defines the data shapes that requests and background jobs carry, with lowercase member names and
 * no behaviour beyond setting defaults. Request types share fields through inheritance:
 * PortRequest carries tallyPort and includeAllOpenCompanies, and company, date-range and job-id
 * requests build on it or on each other. Job types such as BusyPostingJob and BusyConversionJob
 * use public fields, so other code updates state, progress and counters in place while a job runs.
 * Collections that initializers or constructors create are never null. Lists exposed only as
 * settable properties stay null unless assigned.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Net.Sockets;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;

namespace OfflineTallyConnector {
  /// <summary>
  /// Base of most requests here. An unset tallyPort is 0 and includeAllOpenCompanies is false.
  /// </summary>
  internal class PortRequest { public int tallyPort { get; set; } public bool includeAllOpenCompanies { get; set; } }
  internal sealed class BankPdfPickerRequest { public string pickerId { get; set; } }
  /// <summary>
  /// Public fields rather than properties; state and message are set by whatever code runs the
  /// picker, and fileSize is a long so large files fit.
  /// </summary>
  internal sealed class BankPdfPickerJob { public string id, state, message, filePath, fileName; public long fileSize; }
  internal sealed class BusyFolderRequest { public string initialFolder { get; set; } public string sourceFolder { get; set; } public string pickerId { get; set; } }
  /// <summary>
  /// years stays null until a folder has been scanned and the list assigned.
  /// </summary>
  internal sealed class BusyPickerJob { public string id, state, message, folder; public List<int> years; }
  /// <summary>
  /// years is a single string here, unlike the List&lt;int&gt; on BusyPickerJob, so callers must
  /// convert between the two.
  /// </summary>
  internal sealed class BusyConversionRequest:PortRequest { public string sourceFolder { get; set; } public string company { get; set; } public string years { get; set; } }
  internal class BusyJobRequest { public string jobId { get; set; } }
  /// <summary>
  /// Chain is BusyJobRequest, then BusyFileRequest, then BusyPostRequest, so a post request carries
  /// jobId, kind and year.
  /// </summary>
  internal class BusyFileRequest:BusyJobRequest { public string kind { get; set; } public int year { get; set; } }
  /// <summary>
  /// Declares its own tallyPort because this chain does not derive from PortRequest.
  /// </summary>
  internal sealed class BusyPostRequest:BusyFileRequest { public int tallyPort { get; set; } public string company { get; set; } public bool allowDuplicates { get; set; } }
  /// <summary>
  /// replacementUnit matches the field of the same name on BusyPostingJob that a paused job waits
  /// on.
  /// </summary>
  internal sealed class BusyPostResumeRequest:BusyJobRequest { public string replacementUnit { get; set; } }
  /// <summary>
  /// Holds the live state of one posting run, which other code reads and updates while the run
  /// continues.
  /// </summary>
  internal sealed class BusyPostingJob {
    /// <summary>
    /// Counters start at 0, so a run counts up master and voucher outcomes as it goes.
    /// </summary>
    public string id, state, stage, failedStage; public int progress; public string message, company, kind; public int year, totalMasters, existingMasters, missingMasters, createdMasters, totalVouchers, alreadyPostedVouchers, skippedEmptyVouchers, postedVouchers, created, altered, errors;
    /// <summary>
    /// These strings start empty rather than null, so a job that never pauses for a unit still
    /// reports empty values.
    /// </summary>
    public string requiredAction = string.Empty, badUnit = string.Empty, replacementUnit = string.Empty; public List<string> availableUnits = new List<string>();
    /// <summary>
    /// resumeSignal starts unsignalled; each Set wakes one waiting thread and then resets itself.
    /// errorLog is readonly only as a reference, and entries are still added to the same list.
    /// </summary>
    public readonly List<BusyPostingError> errorLog = new List<BusyPostingError>(); public readonly AutoResetEvent resumeSignal = new AutoResetEvent(false); public string missingMasterDetails;
    /// <summary>
    /// Both stay DateTime.MinValue until they are set.
    /// </summary>
    public DateTime createdUtc, completedUtc;
  }
  internal sealed class BusyPostingError { public string time, stage, recordType, recordName, message, status; }
  internal sealed class BusyPostingRecord { public string type, name, reference, xml; }
  internal sealed class BusyMasterIdentity { public string type, name; }
  internal sealed class BusyMasterXmlMessage { public string type, name, parent, xml; public int sourceOrder; }
  /// <summary>
  /// missing is created with the batch, so it is always present even when every master already
  /// exists.
  /// </summary>
  internal sealed class BusyMasterBatch { public string type, tallyType, label, xml; public int count; public readonly List<BusyMasterIdentity> missing = new List<BusyMasterIdentity>(); }
  /// <summary>
  /// missingByType ignores case, so "Ledger" and "ledger" add to one count.
  /// </summary>
  internal sealed class BusyMasterPlan { public string xml; public int sourceTotal, existingTotal, missingTotal; public readonly List<BusyMasterIdentity> missing = new List<BusyMasterIdentity>(); public readonly Dictionary<string,int> missingByType = new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase); public readonly List<BusyMasterBatch> batches = new List<BusyMasterBatch>(); }
  /// <summary>
  /// result is typed object, so any shape of conversion output can be stored and readers must cast
  /// it.
  /// </summary>
  internal sealed class BusyConversionJob { public string id, state, stage, sourceFolder, company, years, outputFolder, message; public int progress; public DateTime createdUtc, completedUtc; public object result; }
  /// <summary>
  /// targetCompanies and users stay null when a request does not supply them.
  /// </summary>
  internal sealed class UserTransferPostRequest:PortRequest {
    public bool transferUserRoles { get; set; }
    public string sourceCompany { get; set; }
    public List<string> targetCompanies { get; set; }
    public List<UserTransferUser> users { get; set; }
  }
  internal sealed class UserTransferRole { public string name {get;set;} public string xml {get;set;} }
  internal sealed class UserTransferUser { public string userName{get;set;} public string password{get;set;} public string userRole{get;set;} public bool allowBrowserAccess{get;set;} public bool allowRemoteAccess{get;set;} public bool allowLocalTdls{get;set;} }
  /// <summary>
  /// Shared base of the intercompany transfer and bank transfer requests, adding the source and
  /// target company to the port settings.
  /// </summary>
  internal class IntercompanyMasterRequest:PortRequest { public string sourceCompany { get; set; } public string targetCompany { get; set; } }
  /// <summary>
  /// PostingJournal.IntercompanySignature hashes sourceCompany, targetCompany, mappings and
  /// voucherIds but not fromDate, toDate or allowDuplicates.
  /// </summary>
  internal sealed class IntercompanyTransferRequest:IntercompanyMasterRequest {
    public string fromDate{get;set;}
    public string toDate{get;set;}
    public List<IntercompanyVoucherMapping> mappings{get;set;}
    public List<long> voucherIds{get;set;}
    public bool allowDuplicates{get;set;}
  }
  internal sealed class BankTransferRequest:IntercompanyMasterRequest {
    public string fromDate{get;set;}
    public string toDate{get;set;}
    public List<BankLedgerMapping> bankMappings{get;set;}
    public List<long> voucherIds{get;set;}
    public bool allowDuplicates{get;set;}
  }
  internal sealed class BankLedgerMapping {public string sourceLedger{get;set;}public string targetLedger{get;set;}public bool selected{get;set;}public bool createIfMissing{get;set;}}
  /// <summary>
  /// The constructor creates every list and set, so none is null. The two bank ledger sets ignore
  /// case, so "HDFC" and "hdfc" count as one entry.
  /// </summary>
  internal sealed class BankTransferContext {
    public List<AutoLedgerMaster> sourceLedgers{get;set;} public List<AutoLedgerMaster> targetLedgers{get;set;} public List<AutoLedgerMaster> sourceBankLedgers{get;set;}
    public List<IntercompanyGroupMaster> sourceGroups{get;set;} public List<IntercompanyGroupMaster> targetGroups{get;set;} public List<IntercompanyVoucherMapping> voucherMappings{get;set;}
    public HashSet<string> selectedBankLedgers{get;set;} public HashSet<string> createdBankLedgerNames{get;set;} public BankTransferContext(){sourceLedgers=new List<AutoLedgerMaster>();targetLedgers=new List<AutoLedgerMaster>();sourceBankLedgers=new List<AutoLedgerMaster>();sourceGroups=new List<IntercompanyGroupMaster>();targetGroups=new List<IntercompanyGroupMaster>();voucherMappings=new List<IntercompanyVoucherMapping>();selectedBankLedgers=new HashSet<string>(StringComparer.OrdinalIgnoreCase);createdBankLedgerNames=new HashSet<string>(StringComparer.OrdinalIgnoreCase);}
  }
  /// <summary>
  /// ledgerMappings may be null, and the intercompany signature treats null as empty. sourceNature
  /// and targetNature are not part of that signature.
  /// </summary>
  internal sealed class IntercompanyVoucherMapping {
    public string sourceVoucherType{get;set;}
    public string targetVoucherType{get;set;}
    public string sourceNature{get;set;}
    public string targetNature{get;set;}
    public List<IntercompanyLedgerMapping> ledgerMappings{get;set;}
  }
  internal sealed class IntercompanyLedgerMapping {
    public string sourceLedger{get;set;}
    public string targetLedger{get;set;}
  }
  internal sealed class IntercompanyVoucherType {
    public string name{get;set;}
    public string parent{get;set;}
    public string nature{get;set;}
  }
  /// <summary>
  /// id is a long, the same type as the voucherIds lists on the transfer requests.
  /// </summary>
  internal sealed class IntercompanyVoucherRow {
    public long id{get;set;}
    public string date{get;set;}
    public string voucherNumber{get;set;}
    public string reference{get;set;}
    public string narration{get;set;}
    public string partyLedger{get;set;}
    public string sourceVoucherType{get;set;}
    public string targetVoucherType{get;set;}
    public decimal amount{get;set;}
    public bool opposite{get;set;}
    public string sourceBankLedger{get;set;}
    public string targetBankLedger{get;set;}
    public string counterLedger{get;set;}
    public string nature{get;set;}
  }
  internal sealed class IntercompanyInvolvedLedger {
    public string sourceVoucherType{get;set;}
    public string sourceLedger{get;set;}
  }
  /// <summary>
  /// The constructor creates all five lists, so a plan with nothing to create still has empty
  /// lists.
  /// </summary>
  internal sealed class IntercompanyMasterPlan {
    public List<IntercompanyUnitMaster> units{get;set;}
    public List<IntercompanyGroupMaster> groups{get;set;}
    public List<IntercompanyGroupMaster> stockGroups{get;set;}
    public List<AutoLedgerMaster> ledgers{get;set;}
    public List<AutoStockMaster> stockItems{get;set;}
    public IntercompanyMasterPlan() {
      units = new List<IntercompanyUnitMaster>();
      groups = new List<IntercompanyGroupMaster>();
      stockGroups = new List<IntercompanyGroupMaster>();
      ledgers = new List<AutoLedgerMaster>();
      stockItems = new List<AutoStockMaster>();
    }
  }
  internal sealed class IntercompanyGroupMaster { public string name{get;set;} public string parent{get;set;} }
  /// <summary>
  /// decimalPlaces defaults to 0 when not set.
  /// </summary>
  internal sealed class IntercompanyUnitMaster { public string name{get;set;} public bool isSimple{get;set;} public int decimalPlaces{get;set;} }
  internal class LedgerReplaceRequest:PortRequest { public string company { get; set; } public string fromDate { get; set; } public string toDate { get; set; } public string sourceLedger { get; set; } }
  /// <summary>
  /// Carries masterId, alterId and guid together with the source and target ledger, amount and a
  /// confirmed flag.
  /// </summary>
  internal sealed class LedgerReplaceAlterRequest:LedgerReplaceRequest { public long masterId { get; set; } public string alterId { get; set; } public string guid { get; set; } public decimal amount { get; set; } public string targetLedger { get; set; } public bool confirmed { get; set; } }
  /// <summary>
  /// Pairs eligible with reason for each voucher row.
  /// </summary>
  internal sealed class LedgerReplaceRow { public long masterId{get;set;} public string alterId{get;set;} public string guid{get;set;} public string date{get;set;} public string voucherType{get;set;} public string voucherNumber{get;set;} public string narration{get;set;} public string sourceLedger{get;set;} public decimal amount{get;set;} public string side{get;set;} public bool eligible{get;set;} public string reason{get;set;} }
  internal class DuplicateVoucherScanRequest:PortRequest { public string company { get; set; } public string fromDate { get; set; } public string toDate { get; set; } }
  /// <summary>
  /// Derives from the scan request, so a removal carries the same company and date range along with
  /// masterId and duplicateKey.
  /// </summary>
  internal sealed class DuplicateVoucherRemoveRequest:DuplicateVoucherScanRequest { public long masterId { get; set; } public string duplicateKey { get; set; } }
  /// <summary>
  /// duplicateCount and duplicatePosition sit beside duplicateKey on each row; both are 0 until
  /// assigned.
  /// </summary>
  internal sealed class DuplicateVoucherRow {
    public long masterId{get;set;} public string alterId{get;set;} public string guid{get;set;} public string date{get;set;} public string voucherType{get;set;}
    public string voucherNumber{get;set;} public string reference{get;set;} public string effectiveNumber{get;set;} public string partyLedger{get;set;} public decimal amount{get;set;}
    public string narration{get;set;} public string duplicateKey{get;set;} public int duplicateCount{get;set;} public int duplicatePosition{get;set;}
  }
  internal class CompanyRequest : PortRequest { public string company { get; set; } public string fromDate { get; set; } public string toDate { get; set; } }
  internal sealed class GstTaxRateCollectionRequest:CompanyRequest { public string collection { get; set; } }
  /// <summary>
  /// Two parallel sets of company and dates describe the current period and the comparative period.
  /// </summary>
  internal sealed class NceFinancialsRequest:PortRequest { public string currentCompany { get; set; } public string currentFromDate { get; set; } public string currentToDate { get; set; } public string comparativeCompany { get; set; } public string comparativeFromDate { get; set; } public string comparativeToDate { get; set; } }
  /// <summary>
  /// The list and object properties are not initialized and stay null until assigned.
  /// </summary>
  internal sealed class NceSnapshot {
    public string company { get; set; } public string fromDate { get; set; } public string toDate { get; set; }
    public NceCompanyProfile profile { get; set; } public List<NceSectionTotal> sections { get; set; } public List<NceLedgerRow> ledgers { get; set; }
    public List<NceStockItem> stockItems { get; set; } public NceSnapshotTotals totals { get; set; } public int voucherCount { get; set; } public int ledgerCount { get; set; } public int stockItemCount { get; set; } public int unmappedLedgerCount { get; set; }
  }
  internal sealed class NceCompanyProfile {
    public string name { get; set; } public string formalName { get; set; } public string address { get; set; } public string state { get; set; } public string country { get; set; }
    public string pincode { get; set; } public string phone { get; set; } public string mobile { get; set; } public string email { get; set; } public string website { get; set; }
    public string pan { get; set; } public string gstin { get; set; } public string booksFrom { get; set; } public string financialYearFrom { get; set; }
  }
  internal sealed class NceSectionTotal { public string id { get; set; } public decimal openingAmount { get; set; } public decimal amount { get; set; } public int ledgerCount { get; set; } }
  internal sealed class NceLedgerRow {
    public string name { get; set; } public string parent { get; set; } public string groupPath { get; set; } public string rootGroup { get; set; } public string section { get; set; }
    public string alias { get; set; } public string description { get; set; } public string mailingName { get; set; } public string gstin { get; set; } public string pan { get; set; }
    /// <summary>
    /// Holds opening and closing balances, debits, credits and movement alongside the separate
    /// openingAmount and amount values.
    /// </summary>
    public bool billWise { get; set; } public decimal openingBalance { get; set; } public decimal closingBalance { get; set; } public decimal debits { get; set; } public decimal credits { get; set; } public decimal movement { get; set; }
    public decimal openingAmount { get; set; } public decimal amount { get; set; } public int voucherCount { get; set; } public string lastVoucherDate { get; set; }
  }
  internal sealed class NceStockItem {
    public string name { get; set; } public string parent { get; set; } public string unit { get; set; } public decimal openingQuantity { get; set; }
    public decimal closingQuantity { get; set; } public decimal openingValue { get; set; } public decimal closingValue { get; set; }
  }
  /// <summary>
  /// All six totals are plain decimals with no computation of their own; they default to 0.
  /// </summary>
  internal sealed class NceSnapshotTotals {
    public decimal assets { get; set; } public decimal equityAndLiabilities { get; set; } public decimal balanceDifference { get; set; }
    public decimal income { get; set; } public decimal expenses { get; set; } public decimal profitBeforeTax { get; set; }
  }
  /// <summary>
  /// key and label are separate strings beside the monthly income, expense, profit and count
  /// figures.
  /// </summary>
  internal sealed class OwnerMonthlyTrend {
    public string key { get; set; } public string label { get; set; }
    public decimal income { get; set; } public decimal expenses { get; set; } public decimal profit { get; set; }
    public decimal sales { get; set; } public decimal purchases { get; set; } public decimal operatingExpenses { get; set; }
    public int voucherCount { get; set; }
  }
}
