/*
 * Account summary data: user name, license name and UTC expiry, licensed flag, access flags and
 * analysis usage percentage.
 */
using System;
using RSCloudPublic.Enums;

namespace RSCloudPublic.ViewModels
{
    public class User_AccountStatusViewModel
    {
        public string UserName { get; set; }
        public string LicenseName { get; set; }
        public DateTime? LicenseExpiresUTC { get; set; }
        public bool IsLicensed { get; set; }
        public LicenseAccessFlags AccessFlags { get; set; }
        public int AnalysisUsagePct { get; set; }
    }
}
