/*
 * Wraps the in-app billing plugin to list, buy and restore subscription and one-off products, then
 * turns the store's purchase records into locally saved licence state. Each public store call
 * first checks platform support. It then opens a store connection, makes its one request,
 * acknowledges any returned purchases on Android, and disconnects in a finally block. Subscription
 * expiry is derived here from the transaction date plus the product's period, and both
 * IsActiveSubscription and UpdateLocalSubscriptionStatus build on that. Failures are shown to the
 * user as alerts on the page given to the constructor and end in a null result rather than an
 * exception.
 */
using Plugin.InAppBilling;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace TuneItYourself.Helpers
{
    public class LicensingHelper
    {
        /// <summary>
        /// Page the alerts are shown on. When it is null, ShowAlert returns without showing
        /// anything, so every error path in this class becomes silent.
        /// </summary>
        private ContentPage _contentPage;

        //The current subscription production product IDs are:
        //net.melnetia.tuneityourself.subscription.monthly
        //net.melnetia.tuneityourself.subscription.yearly

        //At the moment the only subscription production product IDs are (these are required to restore/check existing subscribers):
        public string _prodID_Subscription_Monthly = "net.melnetia.tuneityourself.subscription.monthly";
        /// <summary>
        /// These IDs are matched ignoring case in GetSubscriptionExpiryDateTimeUTC and
        /// UpdateLocalInAppPurchaseStatus. A purchase whose ID matches none of them gets no expiry
        /// and so never counts as active.
        /// </summary>
        public string _prodID_Subscription_Yearly = "net.melnetia.tuneityourself.subscription.yearly";

        //The current test in-app purchase production product IDs are:
        //net.melnetia.tuneityourself.betatesters.free

        //At the moment the only test in-app purchase production product IDs are (these are required to restore/check existing subscribers):
        public string _prodID_InAppPurchase_BetaTestersFree = "net.melnetia.tuneityourself.betatesters.free";

        /// <summary>
        /// The page may be null; the helper still does all store work but shows no alerts.
        /// </summary>
        public LicensingHelper(ContentPage contentPage)
        {
            _contentPage = contentPage;
        }

        /// <summary>
        /// Restore All Purchases
        /// </summary>
        /// <returns></returns>
        public async Task<IEnumerable<InAppBillingPurchase>> RestoreAllPurchases()
        {
            //get a fresh update from the store
            IEnumerable<InAppBillingPurchase> subscriptions = await RestoreSubscriptionPurchases();
            // The two restores run one after the other. Each opens and closes its own store
            // connection and writes its own local status, so a failure in one does not stop the
            // other.
            IEnumerable<InAppBillingPurchase> inApps = await RestoreInAppPurchases();

            //join them together
            List<InAppBillingPurchase> allPurchases = new List<InAppBillingPurchase>();
            // Either restore returns null on failure or on an unsupported platform, and a null
            // result is skipped. The returned list is therefore never null but may be empty, or
            // hold only the in-app purchases when the subscription lookup failed.
            if (subscriptions != null && subscriptions.Count() > 0)
                allPurchases.AddRange(subscriptions);
            if (inApps != null && inApps.Count() > 0)
                allPurchases.AddRange(inApps);

            return allPurchases;
        }

        /// <summary>
        /// Use this method to decide if a subscription is current
        /// Transaction data for subscriptions is really only valid for the date the transaction took place. To see if the subscription is still active you need to do a very simple calculation on your own using the transactionDate. Then you need to add 1 month for monthly subscriptions/repeating? or 1 year for yearly/annual subscriptions to see when the subscription actually will expire.
        /// </summary>
        /// <param name="purchase"></param>
        /// <returns></returns>
        public bool IsActiveSubscription(InAppBillingPurchase purchase)
        {
            bool activeSubscription = false;

            // An unknown product or failed calculation gives DateTime.MinValue here, which makes
            // the final comparison false whatever the state.
            DateTime subscriptionExpiryDateTimeUTC = GetSubscriptionExpiryDateTimeUTC(purchase);

            //adding 3 days to expiry date as a grace period so people can still use the licensed product, time is in UTC
            if (purchase.State == PurchaseState.PaymentPending || purchase.State == PurchaseState.Purchased || purchase.State == PurchaseState.Restored)
            {
                // Worked example: a Purchased subscription whose period ended 2 days ago gets an
                // expiry 1 day in the future and still counts as active; one that ended 4 days ago
                // does not.
                subscriptionExpiryDateTimeUTC = subscriptionExpiryDateTimeUTC.AddDays(3);
                activeSubscription = true;
            }

            // Canceled purchases count as active up to the computed expiry but without the 3-day
            // grace, so the same purchase that ended 2 days ago would be inactive. Any state not
            // named in these two checks returns false below.
            if (purchase.State == PurchaseState.Canceled)
                activeSubscription = true;

            if (!activeSubscription)
                return false;

            return (DateTime.UtcNow <= subscriptionExpiryDateTimeUTC);
        }
            
        private DateTime GetSubscriptionExpiryDateTimeUTC(InAppBillingPurchase purchase)
        {
            // Adds one period for the product to the given time. The beta testers product ignores
            // origDateTime and always lands 50 years from now, so its expiry moves with the clock
            // on every call.
            DateTime AddSubscriptionLength(DateTime origDateTime, string productID)
            {
                // Both sides are lowercased, so IDs that differ only in case still match.
                if (productID.ToLower() == _prodID_Subscription_Monthly.ToLower())
                    return origDateTime.AddMonths(1);

                if (productID.ToLower() == _prodID_Subscription_Yearly.ToLower())
                    return origDateTime.AddYears(1);

                if (productID.ToLower() == _prodID_InAppPurchase_BetaTestersFree.ToLower())
                    return DateTime.UtcNow.AddYears(50); //expires never!

                // Thrown for any other product ID; the catch below turns it into
                // DateTime.MinValue.
                throw new Exception("AddSubscriptionLength unhandled product!");
            }

            try
            {
                // Starts from the store's transaction date plus one period; for example, a yearly
                // purchase dated 10 days ago expires in about 355 days.
                DateTime ret = AddSubscriptionLength(purchase.TransactionDateUtc, purchase.ProductId); ;

                // Worked example on Android: a monthly purchase whose transaction date is 70 days
                // ago first gives about 40 days ago, then about 10 days ago, then about 20 days
                // ahead, which is returned. The loop always ends because each pass moves ret
                // forward by at least a month.
                if (DeviceInfo.Platform == DevicePlatform.Android)
                {
                    //There appears to be issues with Android TransactionDateUtc not being updated properly so I.E a monthly subscription 
                    //sits at some date in the past ? So we loop to compare expiryDateTime with DateTime.UtcNow,
                    //adding the correct subscription length until the date is > DateTime.UtcNow to work around the issue.
                    //Keep in mind this is only for Android.
                    while (ret < DateTime.UtcNow)
                    {
                        //add the correct length of subscription, one period at a time
                        ret = AddSubscriptionLength(ret, purchase.ProductId);
                    }
                }

                return ret;
            }
            catch (Exception)
            {
                // Any failure, including the unhandled-product exception, yields
                // DateTime.MinValue, which every caller reads as already expired.
                return DateTime.MinValue;
            }
        }
        /// <summary>
        /// Expiry and the active flag come from separate calls to the same derivation, so both
        /// include the Android roll-forward. Neither call changes the purchase.
        /// </summary>
        public Models.LicenseInfo GetLicenseInfo(InAppBillingPurchase purchase, string licenseName)
        {
            DateTime expiryDateTimeUTC = GetSubscriptionExpiryDateTimeUTC(purchase);
            bool activeSubscription = IsActiveSubscription(purchase);

            return new Models.LicenseInfo(licenseName, purchase, activeSubscription, expiryDateTimeUTC);
        }

        public async Task<IEnumerable<InAppBillingProduct>> GetSubscriptionProducts(string[] subscriptionProductIDs)
        {
            // The support check sits before the try, so an unsupported platform returns null
            // without any connect or disconnect call.
            if (!CrossInAppBilling.IsSupported)
            {
                await ShowAlert("Billing Error", "Billing is not supported on this platform!", "Ok");
                return null;
            }

            // Every return inside this try, including the failed-connect one, still passes through
            // the finally below, so DisconnectAsync runs even when ConnectAsync returned false.
            try
            {
                //try connecting
                if (!await CrossInAppBilling.Current.ConnectAsync(true))
                {
                    //couldnt connect
                    await ShowAlert("Connection Failed", "The store could not be contacted, purchasing is currently unavailable!", "Ok");
                    return null;
                }

                // The plugin's product details for the given subscription IDs are passed straight
                // back to the caller.
                IEnumerable<InAppBillingProduct> items = await CrossInAppBilling.Current.GetProductInfoAsync(ItemType.Subscription, subscriptionProductIDs);

                return items;
            }
            catch (InAppBillingPurchaseException purchaseEx)
            {
                // An empty message means the error type has no user text in
                // ResolveBillingErrorMessage, so no alert is shown. Either way the method falls
                // through to return null.
                string error_msg = ResolveBillingErrorMessage(purchaseEx);
                if (!string.IsNullOrEmpty(error_msg))
                {
                    await ShowAlert("Get Products Failed", error_msg, "Ok");
                }
            }
            catch (Exception purchaseEx)
            {
                // Other failures show the exception's own message, then pass through the
                // disconnect and return null.
                await ShowAlert("Get Products Failed", "The attempted request failed! " + purchaseEx.Message, "Ok");
            }
            finally
            {
                await CrossInAppBilling.Current.DisconnectAsync();
            }

            return null;
        }

        public async Task<IEnumerable<InAppBillingPurchase>> RestoreSubscriptionPurchases()
        {
            if (!CrossInAppBilling.IsSupported)
            {
                await ShowAlert("Billing Error", "Billing is not supported on this platform!", "Ok");
                return null;
            }

            try
            {
                //try connecting
                if (!await CrossInAppBilling.Current.ConnectAsync(true))
                {
                    //couldnt connect
                    await ShowAlert("Connection Failed", "The store could not be contacted, purchasing is currently unavailable!", "Ok");
                    return null;
                }

                DependencyService.Get<IInAppBillingVerifyPurchase>();
                IEnumerable<InAppBillingPurchase> purchases = await CrossInAppBilling.Current.GetPurchasesAsync(ItemType.Subscription);
                // A null purchase list returns null without touching local state, so the stored
                // subscription status is left as it was.
                if (purchases == null)
                    return null;

                // Each purchase goes through acknowledgement before local status is updated. The
                // bool result is discarded, so a purchase that is still unacknowledged is returned
                // and counted like the rest.
                foreach (InAppBillingPurchase pur in purchases)
                {
                    _ = await FinalisePurchaseIfRequired(pur);
                }

                // Every returned purchase is passed on, active or not;
                // UpdateLocalSubscriptionStatus picks the latest active expiry from them.
                await UpdateLocalSubscriptionStatus(purchases.ToList());

                return purchases;
            }
            catch (InAppBillingPurchaseException purchaseEx)
            {
                string restore_msg = ResolveBillingErrorMessage(purchaseEx);

                if (!string.IsNullOrEmpty(restore_msg))
                    await ShowAlert("App Store Error", restore_msg, "Ok");
            }
            catch (NullReferenceException)
            {
                // Any NullReferenceException raised inside the try is reported with this message
                // about finding no previous purchases.
                await ShowAlert("Restore Purchases Failed", "There were no previous subscription purchases found on your account.", "Ok");
            }
            catch (Exception ex)
            {
                await ShowAlert("Restore Purchases Failed", "The attempted request failed! " + ex.Message, "Ok");
            }
            finally
            {
                await CrossInAppBilling.Current.DisconnectAsync();
            }

            return null;
        }

        public async Task<InAppBillingPurchase> Purchase_Subscription(string subscriptionProductId)
        {
            if (!CrossInAppBilling.IsSupported)
            {
                await ShowAlert("Billing Error", "Billing is not supported on this platform!", "Ok");
                return null;
            }

            try
            {
                //try connecting
                if (!await CrossInAppBilling.Current.ConnectAsync(true))
                {
                    //couldnt connect
                    await ShowAlert("Purchase Subscription Connection Failed", "The store could not be contacted, purchasing is currently unavailable!", "Ok");
                    return null;
                }

                // Starts the store's purchase flow for one subscription ID and waits for its
                // outcome.
                InAppBillingPurchase purchase = await CrossInAppBilling.Current.PurchaseAsync(subscriptionProductId, ItemType.Subscription);

                //Possibility that a null purchase is returned if the user cancels
                if (purchase == null)
                {
                    await ShowAlert("Purchase Subscription Failed", "The attempted purchase failed!", "Ok");
                    return null;
                }

                //mark/acknowledge this purchase if this is android, and we need to
                _ = await FinalisePurchaseIfRequired(purchase);

                //update local subscription info
                await UpdateLocalSubscriptionStatus(new List<InAppBillingPurchase>() { purchase });

                // By this point the local status has been computed from this single purchase
                // alone, not from every purchase on the account.
                return purchase;
            }
            catch (InAppBillingPurchaseException purchaseEx)
            {
                string purchase_msg = ResolveBillingErrorMessage(purchaseEx);

                if (!string.IsNullOrEmpty(purchase_msg))
                    await ShowAlert("Purchase Subscription Failed", purchase_msg, "Ok");
            }
            catch (Exception ex)
            {
                await ShowAlert("Purchase Subscription Failed", "The attempted purchase failed! " + ex.Message, "Ok");
            }
            finally
            {
                await CrossInAppBilling.Current.DisconnectAsync();
            }

            return null;
        }

        public async Task UpdateLocalSubscriptionStatus(List<InAppBillingPurchase> purchases)
        {
            if (purchases == null)
                return;

            try
            {
                // These defaults describe no subscription. If no purchase is active, they are what
                // gets written to the service.
                bool ActiveSubscription = false;
                bool AutoRenewingSubcription = false;
                DateTime SubExpiryDateTimeUTC = DateTime.MinValue;

                //there may be multiple active purchases, find the one that expires the most in the future
                foreach (var purchase in purchases)
                {
                    if (IsActiveSubscription(purchase))
                    {
                        DateTime thisPurchaseExpiryUTC = GetSubscriptionExpiryDateTimeUTC(purchase);
                        // Keeps the active purchase with the latest expiry. For example, an active
                        // monthly ending in 5 days and an active yearly ending in 200 days leave
                        // the 200-day expiry.
                        if (thisPurchaseExpiryUTC > SubExpiryDateTimeUTC)
                        {
                            ActiveSubscription = true;
                            AutoRenewingSubcription = (purchase.State == PurchaseState.Canceled);
                            SubExpiryDateTimeUTC = thisPurchaseExpiryUTC;
                        }
                    }
                }

                // The service is disposed after its one write. A false result is reported with its
                // LastErrorMessage but does not stop the refresh below.
                using (var svc = new TuneItYourself.Services.SubscriptionStateService())
                {
                    if (!await svc.UpdateSubscriptionState(ActiveSubscription, AutoRenewingSubcription, SubExpiryDateTimeUTC))
                    {
                        await ShowAlert("Update Subscription Failed", "An unexpected error occured updating subscription information! " + svc.LastErrorMessage, "Ok");
                    }
                }
                // Runs whether the write succeeded or not, so the app reloads whatever the service
                // now holds. An exception thrown earlier in the try skips it.
                await App.RefreshLocalSubscriptionStatus();
            }
            catch (Exception ex)
            {
                await ShowAlert("Update Subscription Failed", "An unexpected error occured: " + ex.Message, "Ok");
            }

        }

        public async Task<IEnumerable<InAppBillingProduct>> GetInAppPurchases(string[] inAppProductIDs)
        {
            if (!CrossInAppBilling.IsSupported)
            {
                await ShowAlert("Billing Error", "Billing is not supported on this platform!", "Ok");
                return null;
            }

            try
            {
                //try connecting
                if (!await CrossInAppBilling.Current.ConnectAsync(true))
                {
                    //couldnt connect
                    await ShowAlert("Connection Failed", "The store could not be contacted, purchasing is currently unavailable!", "Ok");
                    return null;
                }

                // Uses the same connect, query and disconnect sequence as GetSubscriptionProducts,
                // but asks for one-off products instead of subscriptions.
                IEnumerable<InAppBillingProduct> items = await CrossInAppBilling.Current.GetProductInfoAsync(ItemType.InAppPurchase, inAppProductIDs);

                return items;
            }
            catch (InAppBillingPurchaseException purchaseEx)
            {
                string error_msg = ResolveBillingErrorMessage(purchaseEx);
                if (!string.IsNullOrEmpty(error_msg))
                {
                    await ShowAlert("Get Products Failed", error_msg, "Ok");
                }
            }
            catch (Exception purchaseEx)
            {
                await ShowAlert("Get Products Failed", "The attempted request failed! " + purchaseEx.Message, "Ok");
            }
            finally
            {
                await CrossInAppBilling.Current.DisconnectAsync();
            }

            return null;
        }

        public async Task<IEnumerable<InAppBillingPurchase>> RestoreInAppPurchases()
        {
            if (!CrossInAppBilling.IsSupported)
            {
                await ShowAlert("Billing Error", "Billing is not supported on this platform!", "Ok");
                return null;
            }

            try
            {
                //try connecting
                if (!await CrossInAppBilling.Current.ConnectAsync(true))
                {
                    //couldnt connect
                    await ShowAlert("Connection Failed", "The store could not be contacted, purchasing is currently unavailable!", "Ok");
                    return null;
                }

                DependencyService.Get<IInAppBillingVerifyPurchase>();
                IEnumerable<InAppBillingPurchase> purchases = await CrossInAppBilling.Current.GetPurchasesAsync(ItemType.InAppPurchase);
                if (purchases == null)
                    return null;

                foreach (InAppBillingPurchase pur in purchases)
                {
                    _ = await FinalisePurchaseIfRequired(pur);
                }

                // Only the beta testers product affects local state; other in-app purchases are
                // returned but not recorded.
                await UpdateLocalInAppPurchaseStatus(purchases.ToList());

                return purchases;
            }
            catch (InAppBillingPurchaseException purchaseEx)
            {
                string restore_msg = ResolveBillingErrorMessage(purchaseEx);

                if (!string.IsNullOrEmpty(restore_msg))
                    await ShowAlert("App Store Error", restore_msg, "Ok");
            }
            catch (NullReferenceException)
            {
                await ShowAlert("Restore Purchases Failed", "There were no previous In-App purchases found on your account.", "Ok");
            }
            catch (Exception ex)
            {
                await ShowAlert("Restore Purchases Failed", "The attempted request failed! " + ex.Message, "Ok");
            }
            finally
            {
                await CrossInAppBilling.Current.DisconnectAsync();
            }

            return null;
        }

        public async Task<InAppBillingPurchase> Purchase_InAppProduct(string inAppProductId)
        {
            if (!CrossInAppBilling.IsSupported)
            {
                await ShowAlert("Billing Error", "Billing is not supported on this platform!", "Ok");
                return null;
            }

            try
            {
                //try connecting
                if (!await CrossInAppBilling.Current.ConnectAsync(true))
                {
                    //couldnt connect
                    await ShowAlert("In-App Purchase Connection Failed", "The store could not be contacted, purchasing is currently unavailable!", "Ok");
                    return null;
                }

                InAppBillingPurchase purchase = await CrossInAppBilling.Current.PurchaseAsync(inAppProductId, ItemType.InAppPurchase);

                //Possibility that a null purchase is returned if the user cancels
                if (purchase == null)
                {
                    await ShowAlert("In-App Purchase Failed", "The attempted purchase failed!", "Ok");
                    return null;
                }

                //mark/acknowledge this purchase if this is android, and we need to
                _ = await FinalisePurchaseIfRequired(purchase);

                // Same local update as a restore, limited to this one purchase.
                await UpdateLocalInAppPurchaseStatus(new List<InAppBillingPurchase>() { purchase });

                return purchase;
            }
            catch (InAppBillingPurchaseException purchaseEx)
            {
                string purchase_msg = ResolveBillingErrorMessage(purchaseEx);

                if (!string.IsNullOrEmpty(purchase_msg))
                    await ShowAlert("In-App Purchase Failed", purchase_msg, "Ok");
            }
            catch (Exception ex)
            {
                await ShowAlert("In-App Purchase Failed", "The attempted purchase failed! " + ex.Message, "Ok");
            }
            finally
            {
                await CrossInAppBilling.Current.DisconnectAsync();
            }

            return null;
        }

        /// <summary>
        /// Acknowledges a purchase where needed and reports whether it now is acknowledged. The
        /// purchase object itself is updated, so callers see its new IsAcknowledged value.
        /// </summary>
        private async Task<bool> FinalisePurchaseIfRequired(InAppBillingPurchase purchase)
        {
            if (Device.RuntimePlatform == Device.Android)
            {
                /*
                 Acknowledged Flag

                The purchase will have a flag associated with it termed the Acknowledge flag. If this flag is set to false, that means, the item has not yet been charged on the Play Store.

                If you get a Purchase instance with this flag set to false, that means, it is Pending. You can perform content delivery, but you have to account for too many charge-backs. Check the PurchaseState of every such pending Purchases to ensure that you do not permanently deliver items that are in refunded/ or cancelled state.

                You need to acknowledge the transaction explicitly on the Java side of the implementation.*/

                if (purchase.IsAcknowledged.HasValue)
                {
                    if (purchase.IsAcknowledged.Value)
                        return true;
                }

                //only acknowledge items whose state is Purchased
                //If we do it for ones that are refunded or cancelled it stacks up errors
                if (purchase.State == PurchaseState.Purchased)
                {
                    // The store returns pairs of transaction ID and success flag. The pair whose
                    // ID matches this purchase, compared ignoring case, becomes the new
                    // IsAcknowledged value.
                    var results = await CrossInAppBilling.Current.FinalizePurchaseAsync(purchase.TransactionIdentifier);
                    purchase.IsAcknowledged = results.Where(e => e.Item1.Equals(purchase.TransactionIdentifier, System.StringComparison.OrdinalIgnoreCase)).Select(e => e.Item2).FirstOrDefault();
                    if (purchase.IsAcknowledged.Value)
                        return true;
                }
            }
            else
                purchase.IsAcknowledged = true;

            // On platforms other than Android this is always true, set just above.
            return purchase.IsAcknowledged.Value;
        }

        public async Task UpdateLocalInAppPurchaseStatus(List<InAppBillingPurchase> purchases)
        {
            if (purchases == null)
                return;

            // Only the presence of the beta testers product triggers a write, and that write is
            // always true. A list without it leaves the stored reward flag and app status
            // untouched.
            try
            {
                //check for beta testing reward
                if (purchases.Where(p => p.ProductId.ToLower() == _prodID_InAppPurchase_BetaTestersFree.ToLower()).FirstOrDefault() != null)
                {
                    using (var svc = new TuneItYourself.Services.SubscriptionStateService())
                    {
                        if (!await svc.UpdateBetaTestersReward(true))
                        {
                            await ShowAlert("Update License Failed", "An unexpected error occured updating reward licensing information! " + svc.LastErrorMessage, "Ok");
                        }
                    }
                    // The refresh happens only when a reward write was attempted.
                    await App.RefreshLocalSubscriptionStatus();
                }
            }
            catch (Exception ex)
            {
                await ShowAlert("Update License Failed", "An unexpected error occured: " + ex.Message, "Ok");
            }
        }

        /// <summary>
        /// Maps store error types to user text. An empty return, for NotOwned and any type not
        /// listed here, tells callers to show no alert.
        /// </summary>
        private string ResolveBillingErrorMessage(InAppBillingPurchaseException purchaseEx)
        {
            string errmsg = string.Empty;

            switch (purchaseEx.PurchaseError)
            {
                case PurchaseError.AlreadyOwned:
                    errmsg = "You have already purchased this item. Please use the Restore Purchases button to reload this previous purchase.";
                    break;
                case PurchaseError.AppStoreUnavailable:
                    errmsg = "The app store is currently unavailble, please try again later.";
                    break;
                case PurchaseError.BillingUnavailable:
                    errmsg = "Billing is currently unavailable, please try again later.";
                    break;
                case PurchaseError.DeveloperError:
                    // The numeric value of the error enum is put in the text so the kind of
                    // failure can be told from the message.
                    errmsg = $"An internal error ({(int)purchaseEx.PurchaseError}) has occured, please try again.";
                    break;
                case PurchaseError.GeneralError:
                    // GeneralError prefers the exception's own message and falls back to a generic
                    // text carrying the numeric error code.
                    if (!string.IsNullOrEmpty(purchaseEx.Message))
                    {
                        errmsg = purchaseEx.Message;
                    }
                    else
                    {
                        errmsg = $"An unexpected error ({(int)purchaseEx.PurchaseError}) has occured, please try again.";
                    }
                    break;
                case PurchaseError.InvalidProduct:
                    errmsg = "The required purchase item could not be found.";
                    break;
                case PurchaseError.ItemUnavailable:
                    errmsg = "The required purchase item is not currently available.";
                    break;
                case PurchaseError.PaymentInvalid:
                    errmsg = "Payment seems to be invalid, please try again.";
                    break;
                case PurchaseError.PaymentNotAllowed:
                    errmsg = "Payment does not seem to be enabled/allowed, please try again.";
                    break;
                case PurchaseError.ProductRequestFailed:
                    errmsg = "An product lookup error has occured, please try again.";
                    break;
                case PurchaseError.RestoreFailed:
                    errmsg = "An error has occured restoring purchases, please try again.";
                    break;
                case PurchaseError.ServiceUnavailable:
                    errmsg = "The purchasing services are currently unavailble, please try again later.";
                    break;
                case PurchaseError.NotOwned:
                    break;
            }

            return errmsg;
        }

        /// <summary>
        /// A missing page or empty message turns every alert in this class into a no-op, which is
        /// how unlisted billing errors stay silent. An empty button text falls back to Ok.
        /// </summary>
        private async Task ShowAlert(string title, string message, string buttonText)
        {
            if (_contentPage == null)
                return;

            if (string.IsNullOrEmpty(message))
                return;

            if (string.IsNullOrEmpty(buttonText))
                buttonText = "Ok";
            await Services.PopupManager.ShowAlert(_contentPage, title, message, buttonText);
        }
    }
}
