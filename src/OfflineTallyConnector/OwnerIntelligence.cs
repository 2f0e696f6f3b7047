/*
 * Declares the result shapes of an owner-level business summary: headline totals and stock counts,
 * plus lists of customer and supplier contributions, product insights, inactive customers, expense
 * insights and supplier price movements. The summary and the rate series create their collections
 * in their constructors, so a new instance starts with empty collections, not nulls. A rate series
 * groups purchase buckets by month in a case-insensitive sorted dictionary, and the
 * customer-product sale type holds a value and a quantity for one customer and product pair.
 */
using System;
using System.Collections.Generic;

namespace OfflineTallyConnector
{
    internal sealed class OwnerDecisionIntelligence
    {
        public decimal sales { get; set; }
        public decimal purchases { get; set; }
        public decimal operatingExpenses { get; set; }
        public decimal deadStockValue { get; set; }
        /// <summary>
        /// Item counts are ints, while the matching stock values are decimals.
        /// </summary>
        public int deadStockItems { get; set; }
        public decimal slowStockValue { get; set; }
        public int slowStockItems { get; set; }
        public List<OwnerPartyContribution> customers { get; set; }
        public List<OwnerPartyContribution> suppliers { get; set; }
        public List<OwnerProductInsight> products { get; set; }
        public List<OwnerInactiveCustomer> inactiveCustomers { get; set; }
        public List<OwnerExpenseInsight> expenses { get; set; }
        public List<OwnerPriceMovement> supplierPriceMovements { get; set; }

        /// <summary>
        /// Creating every list here gives a new instance empty lists instead of nulls, so callers
        /// can add to them or count them at once. Assigning null through a setter afterward would
        /// undo this.
        /// </summary>
        public OwnerDecisionIntelligence()
        {
            customers = new List<OwnerPartyContribution>();
            suppliers = new List<OwnerPartyContribution>();
            products = new List<OwnerProductInsight>();
            inactiveCustomers = new List<OwnerInactiveCustomer>();
            expenses = new List<OwnerExpenseInsight>();
            supplierPriceMovements = new List<OwnerPriceMovement>();
        }
    }

    internal sealed class OwnerPartyContribution
    {
        public string name { get; set; }
        public decimal value { get; set; }
        /// <summary>
        /// Stored, not computed, so nothing in the type ties it to value or to any total.
        /// </summary>
        public decimal contributionPercent { get; set; }
        public int invoiceCount { get; set; }
        public string lastTransactionDate { get; set; }
        /// <summary>
        /// The estimated cost, profit and margin figures read 0 when unset, so this flag is the
        /// only field that tells a real zero margin from one that was never worked out.
        /// </summary>
        public bool marginAvailable { get; set; }
        public decimal costedSalesValue { get; set; }
        /// <summary>
        /// Kept apart from costedSalesValue and value, and the type does not derive it from them.
        /// </summary>
        public decimal costCoveragePercent { get; set; }
        public decimal estimatedCost { get; set; }
        public decimal estimatedGrossProfit { get; set; }
        public decimal estimatedMarginPercent { get; set; }
    }

    internal sealed class OwnerProductInsight
    {
        public string name { get; set; }
        public string group { get; set; }
        public string unit { get; set; }
        public decimal salesValue { get; set; }
        public decimal salesQuantity { get; set; }
        public decimal salesSharePercent { get; set; }
        public decimal purchaseValue { get; set; }
        public decimal purchaseQuantity { get; set; }
        public decimal closingQuantity { get; set; }
        public decimal closingValue { get; set; }
        public bool costAvailable { get; set; }
        public decimal averagePurchaseCost { get; set; }
        public decimal estimatedCost { get; set; }
        public decimal estimatedGrossProfit { get; set; }
        public decimal estimatedMarginPercent { get; set; }
        public string lastSaleDate { get; set; }
        public string lastPurchaseDate { get; set; }
        /// <summary>
        /// daysSinceSale is a whole number of days, while stockCoverDays is a decimal and can hold
        /// fractions.
        /// </summary>
        public int daysSinceSale { get; set; }
        public decimal stockCoverDays { get; set; }
        public string inventoryStatus { get; set; }
    }

    internal sealed class OwnerInactiveCustomer
    {
        public string name { get; set; }
        public string group { get; set; }
        public decimal outstanding { get; set; }
        public string lastActivityDate { get; set; }
        public string reason { get; set; }
    }

    internal sealed class OwnerExpenseInsight
    {
        public string name { get; set; }
        public string group { get; set; }
        public decimal value { get; set; }
        public decimal contributionPercent { get; set; }
        public decimal currentMonthValue { get; set; }
        public decimal previousMonthValue { get; set; }
        /// <summary>
        /// Stored alongside the current and previous month values, and the type does not recompute
        /// it from them.
        /// </summary>
        public decimal changePercent { get; set; }
    }

    internal sealed class OwnerPriceMovement
    {
        public string supplier { get; set; }
        public string product { get; set; }
        public decimal previousRate { get; set; }
        public decimal currentRate { get; set; }
        public decimal changePercent { get; set; }
        /// <summary>
        /// Like changePercent, this is held as given, and the type itself does no calculation.
        /// </summary>
        public decimal estimatedMonthlyImpact { get; set; }
        public string lastPurchaseDate { get; set; }
    }

    internal sealed class OwnerPurchaseRateSeries
    {
        public string supplier { get; set; }
        public string product { get; set; }
        public SortedDictionary<string, OwnerPurchaseRateBucket> months { get; set; }

        public OwnerPurchaseRateSeries()
        {
            // OrdinalIgnoreCase makes keys that differ only in letter case, such as "abc" and
            // "ABC", land on one entry. It also keeps enumeration in ordinal order, so fixed-width
            // digit keys such as "0102" and "0201" come out in numeric order.
            months = new SortedDictionary<string, OwnerPurchaseRateBucket>(StringComparer.OrdinalIgnoreCase);
        }
    }

    internal sealed class OwnerPurchaseRateBucket
    {
        /// <summary>
        /// Repeats the month held by the dictionary key, and nothing here keeps the two equal.
        /// </summary>
        public string month { get; set; }
        public decimal amount { get; set; }
        public decimal quantity { get; set; }
        public string lastDate { get; set; }
    }

    internal sealed class OwnerCustomerProductSale
    {
        public string customer { get; set; }
        public string product { get; set; }
        public decimal value { get; set; }
        public decimal quantity { get; set; }
    }
}
