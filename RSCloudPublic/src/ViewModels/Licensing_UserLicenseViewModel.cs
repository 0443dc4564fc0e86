/*
 * Describes a user's license for display, built from an app license and a purchase verification.
 * The constructor fixes IsActiveSubscription and IsCancelled from the purchase state, the expiry
 * and the app's grace period, then derives the status text and colour. The computed properties
 * read those stored values and the clock at the time of each access, and ToString picks one expiry
 * line from them.
 */
using System;
using RSCloudPublic.Enums;
using RSCloudPublic.BindingModels;

namespace RSCloudPublic.ViewModels
{
    public class Licensing_UserLicenseViewModel
    {
        public string LicenseName { get; set; }
        public string LicenseStatus { get; set; }
        public string LicenseStatusColor { get; set; }
        public DateTime PurchaseDateTimeUTC { get; set; }
        public DateTime? LicenseExpiryUTC { get; set; }
        public bool IsActiveSubscription { get; set; }
        public bool IsCancelled { get; set; }

        /// <summary>
        /// An expiry more than 3650 days ahead counts as never expiring, e.g. one twenty years out
        /// gives false; a past expiry gives negative days and so true. The gap is taken from local
        /// time while the expiry is UTC, which shifts it by the local offset.
        /// </summary>
        public bool CanExpire
        {
            get
            {
                if (LicenseExpiryUTC.HasValue == false)
                    return false;
                return LicenseExpiryUTC.Value.Subtract(DateTime.Now).TotalDays < 3650;
            }
        }

        /// <summary>
        /// Only an active, not yet cancelled subscription with a real expiry can be cancelled.
        /// </summary>
        public bool CanCancelSubscription => IsActiveSubscription && !IsCancelled && CanExpire;

        public bool WillRenew => !IsCancelled && IsActiveSubscription && CanExpire;

        /// <summary>
        /// WillRenew is also false for a missing or far-future expiry, so WillExpire is true in
        /// those cases.
        /// </summary>
        public bool WillExpire => !WillRenew;

        public bool IsExpired
        {
            get
            {
                // A missing or far-future expiry is never expired; otherwise the expiry is
                // compared with the current UTC time.
                if (CanExpire)
                    return DateTime.UtcNow > LicenseExpiryUTC;

                return false;
            }
        }

        public LicenseAccessFlags LicenseAccessFlags { get; set; }
        public int AnalysisStorageMB { get; set; }
        public int MaxDevices { get; set; }
        public long RSDL { get; set; }

        public string LicenseExpiryString
        {
            get
            {
                // An active, uncancelled license with no near expiry reads "NEVER"; otherwise the
                // date is shown as abbreviated month, unpadded day and four-digit year, with the
                // month name taken from the current culture.
                if (IsCancelled == false && IsActiveSubscription && CanExpire == false)
                    return "NEVER";

                if (LicenseExpiryUTC.HasValue)
                {
                    return LicenseExpiryUTC.Value.ToString("MMM d, yyyy");
                }
                else
                {
                    return "NEVER";
                }
            }
        }

        public Licensing_UserLicenseViewModel()
        {

        }

        public Licensing_UserLicenseViewModel(Licensing_AppLicenseViewModel appLicense, Licensing_PurchaseVerificationBindingModel purchase, DateTime? expiresUTC)
        {
            // Canceled purchases are ruled out before IsSubscriptionActive runs, so for them only
            // the expiry-based text below applies.
            IsActiveSubscription = (purchase.LicenseState != LicensePurchaseState.Canceled && IsSubscriptionActive(purchase, expiresUTC, appLicense.GracePeriodDays));
            // A subscription that is still active but not auto-renewing also counts as cancelled,
            // since it will lapse at expiry.
            IsCancelled = purchase.LicenseState == LicensePurchaseState.Canceled || (IsActiveSubscription && purchase.IsAutoRenewing == false);
            PurchaseDateTimeUTC = purchase.TransactionDateTimeUTC;
            LicenseExpiryUTC = expiresUTC;

            LicenseName = appLicense.LicenseName;

            // "Expired" is used only for a canceled purchase past its expiry; with a null expiry
            // the comparison is false. Otherwise a pending payment is shown as Purchased and other
            // states by their enum name.
            if (purchase.LicenseState == LicensePurchaseState.Canceled && DateTime.UtcNow > expiresUTC)
                LicenseStatus = "Expired";
            else
                LicenseStatus = (purchase.LicenseState == LicensePurchaseState.PaymentPending ? LicensePurchaseState.Purchased : purchase.LicenseState).ToString();

            // Pending and purchased are green; canceled, failed and refunded are red; any other
            // state is black.
            LicenseStatusColor = (purchase.LicenseState == LicensePurchaseState.PaymentPending || purchase.LicenseState == LicensePurchaseState.Purchased ? "Green" : (purchase.LicenseState == LicensePurchaseState.Canceled || purchase.LicenseState == LicensePurchaseState.Failed || purchase.LicenseState == LicensePurchaseState.Refunded ? "Red" : "Black"));
            LicenseAccessFlags = appLicense.LicenseAccessFlags;
            AnalysisStorageMB = appLicense.AnalysisStorageMB;
            MaxDevices = appLicense.MaxDevices;
            RSDL = appLicense.RSDL;
        }

        /// <summary>
        /// A null expiry counts as active regardless of state. Pending, purchased and restored
        /// purchases stay active through expiry plus the grace period, e.g. a three-day grace keeps
        /// a license active until three days after its expiry. Canceled purchases stay active until
        /// the expiry itself, and every other state is inactive.
        /// </summary>
        private bool IsSubscriptionActive(Licensing_PurchaseVerificationBindingModel purchase, DateTime? expiresUTC, int expiryGracePeriodDays)
        {
            bool isActive = false;
            if (!expiresUTC.HasValue)
                return true;

            DateTime check = expiresUTC ?? DateTime.UtcNow;
            if (purchase.LicenseState == LicensePurchaseState.PaymentPending ||
                purchase.LicenseState == LicensePurchaseState.Purchased ||
                purchase.LicenseState == LicensePurchaseState.Restored)
            {
                check = check.AddDays(expiryGracePeriodDays);  // Renews can have grace period so take that into account.
                isActive = true;
            }

            if (purchase.LicenseState == LicensePurchaseState.Canceled)
            {
                isActive = true;  // Cancelled purchases can still be valid until the expire date
            }

            if (isActive == false)
            {
                return false;
            }
            else
            {
                return (DateTime.UtcNow <= check);
            }
        }

        /// <summary>
        /// Builds three CRLF-terminated lines; a cancelled license is checked first, so it shows
        /// "License Expiry" even while still active.
        /// </summary>
        public override string ToString()
        {
            string str = "";
            str += $"Product: {LicenseName}\r\n";
            str += $"License Status: {LicenseStatus}\r\n";
            if (IsCancelled)
            {
                str += $"License Expiry: {LicenseExpiryString}\r\n";
            }
            else if (IsActiveSubscription)
            {
                if (!CanExpire)
                {
                    str += "License Expires: NEVER\r\n";
                }
                else
                {
                    str += $"License Renews: {LicenseExpiryString}\r\n";
                }
            }
            else
            {
                str += $"License Expired: {LicenseExpiryString}\r\n";
            }
            return str;
        }
    }
}
