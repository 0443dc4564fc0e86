/*
 * Turns a store purchase record into display fields: a status word, a colour name, an expiry in
 * local time and renewal flags. The constructor sets the stored values once. The other properties
 * are recomputed on each read, partly against the current clock, and ToString joins them into a
 * multi-line summary.
 */
using Plugin.InAppBilling;
using System;

namespace TuneItYourself.Models
{
    public class LicenseInfo
    {


        public string LicenseName { get; set; }
        public string LicenseStatus { get; set; }
        public string LicenseStatusColor { get; set; }
        public DateTime LicenseExpiry { get; set; }
        public bool IsActiveSubscription { get; set; }
        public bool IsCancelled { get; set; }
        /// <summary>
        /// An expiry 3650 days or more ahead counts as not expiring, which makes
        /// LicenseExpiryString show NEVER for an active, uncancelled license. A past expiry gives
        /// negative days and counts as expiring.
        /// </summary>
        public bool CanExpire { get { return LicenseExpiry.Subtract(DateTime.Now).TotalDays < 3650; } }
        public bool CanCancelSubscription { get { return IsActiveSubscription && !IsCancelled && CanExpire; } }
        public bool WillRenew { get { return !IsCancelled && IsActiveSubscription && CanExpire; } }
        public bool WillExpire { get { return !WillRenew; } }
        public LicenseInfo(string licenseName, InAppBillingPurchase purchase, bool bIsActiveSubscription, DateTime expiresUTC)
        {
            // purchase must not be null. An active subscription that is not auto-renewing counts
            // as cancelled, so WillRenew is false and ToString shows its expiry date.
            IsActiveSubscription = purchase.State != PurchaseState.Canceled && bIsActiveSubscription;
            IsCancelled = purchase.State == PurchaseState.Canceled || (IsActiveSubscription && !purchase.AutoRenewing);
            LicenseExpiry = expiresUTC.ToLocalTime();
            LicenseName = licenseName;
            // A free trial is shown as Purchased, and Expired replaces Canceled only once the UTC
            // expiry has passed.
            LicenseStatus = purchase.State == PurchaseState.Canceled && DateTime.UtcNow > expiresUTC ? "Expired" : (purchase.State == PurchaseState.FreeTrial ? PurchaseState.Purchased : purchase.State).ToString();
            LicenseStatusColor = (purchase.State == PurchaseState.FreeTrial || purchase.State == PurchaseState.Purchased) ? "Green" : (purchase.State == PurchaseState.Canceled || purchase.State == PurchaseState.Failed) ? "Red" : "Black";
        }
        public string LicenseExpiryString { get { if (!IsCancelled && IsActiveSubscription && !CanExpire) return "NEVER"; return LicenseExpiry.ToString("MMM d, yyyy"); } }
        public override string ToString()
        {
            string s = "";
            s += "Product: " + LicenseName + "\r\n";
            s += "License Status: " + LicenseStatus + "\r\n";
            if (IsCancelled)
                s += "License Expiry: " + LicenseExpiryString + "\r\n";
            else
                if (IsActiveSubscription)
            {
                if (!CanExpire)
                    s += "License Expires: NEVER\r\n";
                else
                    s += "License Renews: " + LicenseExpiryString + "\r\n";
            }
            else
                s += "License Expired: " + LicenseExpiryString + "\r\n";
            return s;
        }
    }
}
