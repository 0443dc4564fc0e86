using System;
using System.ComponentModel.DataAnnotations;

namespace TuneItYourself.Database.Models
{
    /// <summary>
    /// Database model for the local application's record of the state of inapp billing subscriptions for telemetry
    /// </summary>
    public class DB_SubscriptionState
    {
        /// <summary>
        /// Database record key
        /// </summary>
        [Key]
        public int RecordID { get; set; }

        /// <summary>
        /// True if the subscription is currently active, false if not
        /// </summary>
        public bool SubscriptionActive { get; set; }

        /// <summary>
        /// True if the subscription has been cancelled, false if not
        /// </summary>
        public bool SubscriptionIsCancelled { get; set; }

        /// <summary>
        /// As per InApp billing interface - effective date of end of subscription (if cancelled)
        /// </summary>
        public DateTime SubscriptionPeriodEndDateUTC { get; set; }

        /// <summary>
        /// Last time that the subscription status was verified
        /// </summary>
        public DateTime SubscriptionLastVerificationUTC { get; set; }

        /// <summary>
        /// Is the beta-tester reward enabled?
        /// </summary>
        public bool BetaTestersRewardActive { get; set; }
    }
}
