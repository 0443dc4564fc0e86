using System;
using System.IO;
using System.Threading.Tasks;
using Plugin.InAppBilling;
using TuneItYourself;
using TuneItYourself.Helpers;
using TuneItYourself.Services;
using TuningEngine.Enums;
using Xunit;

namespace TuneItYourself.Tests
{
    /// <summary>
    /// The licence and the settings through the app's own classes on the stand-in platform (Forms.Init, the device's
    /// storage folder as MyDocuments).
    /// </summary>
    [Collection("Device")]
    public class LicensingAndSettingsTests
    {
        static readonly object _lock = new object();

        public LicensingAndSettingsTests()
        {
            lock (_lock)
            {
                if (Xamarin.Forms.Forms.IsInitialized)
                    return;
                var device = Path.Combine(Path.GetTempPath(), "tiy-test-device-" + Environment.ProcessId);
                Directory.CreateDirectory(Path.Combine(device, "Documents"));
                AppDomain.CurrentDomain.ProcessExit += (s, e) => Directory.Delete(device, true);
                Environment.SetEnvironmentVariable("HOME", device);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(device, ".config"));
                Xamarin.Forms.Forms.Init(new Android.App.Application(), null);
            }
        }

        [Fact]
        public async Task UnpaidStoreLeavesDemo_PurchaseGivenByTestLicenses()
        {
            var helper = new LicensingHelper(null);
            try
            {
                // The store answers unpaid: nothing to restore, a payment is refused, the app stays in demo.
                Assert.Empty(await helper.RestoreAllPurchases());
                Assert.Null(await helper.Purchase_Subscription(helper._prodID_Subscription_Yearly));
                Assert.False(App.IsAppLicensed);
                Assert.True(App.DemoMode);

                CrossInAppBilling.Current.GivePurchaseForTest(helper._prodID_Subscription_Yearly, ItemType.Subscription);
                var purchase = await helper.Purchase_Subscription(helper._prodID_Subscription_Yearly);

                Assert.NotNull(purchase);
                Assert.True(App.IsAppLicensed);
                using (var svc = new SubscriptionStateService())
                    Assert.True(await svc.IsLicensed());

                // The subscription page shows the restored purchase's licence: active, renewing a year on.
                var page = new Views.SubscriptionInfoForm();
                page.SendAppearing();
                for (int i = 0; i < 100 && !page.HasLicenseYearly; i++)
                    await Task.Delay(50);
                Assert.False(page.HasLicenseMonthly);
                Assert.True(page.LicenseYearly.IsActiveSubscription && page.LicenseYearly.WillRenew && page.LicenseYearly.CanCancelSubscription);
                Assert.Equal(purchase.TransactionDateUtc.AddYears(1).ToLocalTime(), page.LicenseYearly.LicenseExpiry);
            }
            finally
            {
                // Leave the device unlicensed for the other tests.
                using (var svc = new SubscriptionStateService())
                    await svc.UpdateSubscriptionState(false, false, DateTime.MinValue);
                await App.RefreshLocalSubscriptionStatus();
            }
        }

        [Fact]
        public void SettingsSavedAreReadBackByANewStart()
        {
            var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "app.settings");
            try
            {
                var svc = new SettingsService();
                svc.Settings.Units = Units.Metric;
                svc.Settings.SkipIntroVideo = true;
                svc.Settings.EnableAudioNotifications = false;
                svc.Settings.EnableAutoProcessTelemetry = false;
                svc.DontShowPopupAgain(5);
                svc.Save();

                var next = new SettingsService().Settings;
                Assert.Equal(Units.Metric, next.Units);
                Assert.True(next.SkipIntroVideo);
                Assert.False(next.EnableAudioNotifications);
                Assert.False(next.EnableAutoProcessTelemetry);
                Assert.False(new SettingsService().CanDisplayPopup(5));

                new SettingsService().ResetAllHiddenPopups();
                Assert.True(new SettingsService().CanDisplayPopup(5));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
