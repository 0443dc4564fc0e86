/*
 * Answers whether the app is licensed and saves subscription and beta-reward flags through a
 * repository that the service creates and owns. Each public async method catches any exception,
 * stores a readable message in LastErrorMessage and returns false, so callers check the boolean
 * first and then read the message. Call Dispose when done to release the repository.
 */
using System;
using System.Threading.Tasks;
using TuneItYourself.Database.Models;
using TuneItYourself.Database.Repositories;

namespace TuneItYourself.Services
{
    public class SubscriptionStateService : IDisposable
    {
        bool disposed = false;
        /// <summary>
        /// Created in the constructor and released in Dispose(bool); every query and update goes
        /// through this one instance.
        /// </summary>
        TIYRepository _repo = null;

        /// <summary>
        /// Only failures write this, and success never clears it, so it can hold an older error
        /// after a later call succeeds.
        /// </summary>
        public string LastErrorMessage { get; private set; } = string.Empty;


        public SubscriptionStateService()
        {
            _repo = new TIYRepository();
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // If disposing equals true, dispose all managed 
                // and unmanaged resources.
                if (disposing)
                {
                    // Dispose managed resources.
                    _repo?.Dispose();
                }
            }
            // Set even when disposing is false, so later Dispose calls skip the repository.
            disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// With no stored state the result is unlicensed; an active beta reward or an active
        /// subscription grants access before any date is checked.
        /// </summary>
        public async Task<bool> IsLicensed()
        {
            try
            {
                DB_SubscriptionState DBLicState = await _repo.GetSubscriptionState();
                if (DBLicState == null)
                    return false;
                else
                {
                    if (DBLicState.BetaTestersRewardActive)
                        return true;

                    if (DBLicState.SubscriptionActive)
                        return true;

                    // A cancelled subscription still counts until its period ends: an end one hour
                    // after now in UTC gives true, and the exact end instant also passes because
                    // of <=.
                    if (DBLicState.SubscriptionIsCancelled && DateTime.UtcNow <= DBLicState.SubscriptionPeriodEndDateUTC)
                        return true;

                    return false;
                }

            }
            catch (Exception ex)
            {
                // A read failure is reported as unlicensed, and the exception text follows a line
                // break.
                LastErrorMessage = "An unexpected error occured verifying your subscription.\r\n" + ex.Message;
                return false;
            }
        }

        public async Task<bool> UpdateBetaTestersReward(bool bRewardAvailable)
        {
            try
            {
                await _repo.UpdateBetaTestersReward(bRewardAvailable);
                return true;
            }
            catch (Exception ex)
            {
                LastErrorMessage = "An unexpected error occured updating your license.\r\n" + ex.Message;
                return false;
            }
        }

        public async Task<bool> UpdateSubscriptionState(bool bActive, bool bCancelled, DateTime subscriptionPeriodEndDateTimeUTC)
        {
            try
            {
                await _repo.UpdateSubscriptionState(bActive, bCancelled, subscriptionPeriodEndDateTimeUTC);
                return true;
            }
            catch (Exception ex)
            {
                LastErrorMessage = "An unexpected error occured updating your subscription.\r\n" + ex.Message;
                return false;
            }
        }
    }
}
