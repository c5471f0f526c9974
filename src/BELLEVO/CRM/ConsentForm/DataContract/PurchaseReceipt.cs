/*
 * Data holders for receipt capture: Nationality, Store and Campaign each wrap one RecordLookup,
 * and PurchaseReceipt ties a receipt's number, date and amount to its campaign, store and customer
 * records.
 */
using System;

namespace BELLEVO.CRM.ConsentForm.DataContract
{
    public class Nationality
    {
        public RecordLookup NationalityRecord { get; set; }
    }

    public class Store
    {
        public RecordLookup StoreRecord { get; set; }
    }

    public class Campaign
    {
        public RecordLookup CampaignRecord { get; set; }
    }

    public class PurchaseReceipt
    {
        public string ReceiptNumber { get; set; }
        public DateTime DateOfPurchase { get; set; }
        /// <summary>
        /// The amount is kept as text, not as a number.
        /// </summary>
        public string ReceiptAmount { get; set; }
        public RecordLookup CampaignRecord { get; set; }
        public RecordLookup StoreRecord { get; set; }
        public RecordLookup CustomerRecord { get; set; }
        public int ReceiptCaptureLocation { get; set; }
        public int PointsRequiredPerEntry { get; set; }
    }
}
