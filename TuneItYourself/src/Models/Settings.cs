/*
 * Holds user preferences serialized to JSON through Newtonsoft. A JsonProperty attribute fixes
 * each key, so renaming a C# property does not change the stored format. Audio notifications and
 * automatic telemetry processing default to on. The cloud user name and password are kept only in
 * encrypted form, and the paired Encrypt and Decrypt methods convert them through
 * SimpleCryptoService with one shared class-level key.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using TuneItYourself.Enums;
using TuneItYourself.Services;
using TuningEngine.Enums;

namespace TuneItYourself.Models
{
    /// <summary>
    /// Serialised to convert to Json representation
    /// </summary>
    public class Settings
    {

        [JsonProperty("Units")]
        public Units Units { get; set; }

        [JsonProperty("SavedTuneSortMethod")]
        public SavedTuneSortMethods SavedTuneSortMethod { get; set; }

        [JsonProperty("EnableDebugTrace")]
        public bool EnableDebugTrace { get; set; }

        [JsonProperty("EnableAudioNotifications")]
        public bool EnableAudioNotifications { get; set; } = true;

        [JsonProperty("EnableAutoProcessTelemetry")]
        public bool EnableAutoProcessTelemetry { get; set; } = true;

        [JsonProperty("SkipIntroVideo")]
        public bool SkipIntroVideo { get; set; }

        [JsonProperty("HasPromptedForReview")]
        public bool HasPromptedForReview { get; set; }

        [JsonProperty("LastGameInterface")]
        public GameIDs LastGameInterface { get; set; }

        [JsonProperty("EnableRSCloudSync")]
        public bool EnableRSCloudSync { get; set; }

        [JsonProperty("RSCloudUserName_Encrypted")]
        public string RSCloudUserName_Encrypted { get; set; } = string.Empty;

        [JsonProperty("RSCloudPassword_Encrypted")]
        public string RSCloudPassword_Encrypted { get; set; } = string.Empty;

        [JsonProperty("Popup_DontShowNotifications")]
        public Dictionary<int, bool> Popup_DontShowNotifications { get; set; } = new Dictionary<int, bool>();


        /// <summary>
        /// Encrypt and Decrypt both pass this one value to SimpleCryptoService.
        /// </summary>
        private static readonly string _cryptoPwd = "<CRYPTO_PASSWORD_PLACEHOLDER>";

        private static string Decrypt(string encryptedB64String)
        {
            // A never-set value is empty, so it decrypts to an empty string without calling the
            // service; a decryption that throws also yields empty.
            if (string.IsNullOrEmpty(encryptedB64String))
                return string.Empty;
            try
            {
                return SimpleCryptoService.Decrypt(encryptedB64String, _cryptoPwd);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
        private static string Encrypt(string unencryptedString)
        {
            try
            {
                // If encryption throws, the encrypted field is overwritten with an empty string,
                // so the earlier credential is lost.
                return SimpleCryptoService.Encrypt(unencryptedString, _cryptoPwd);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        public string DecryptRSCloudUserName() => Decrypt(RSCloudUserName_Encrypted);
        public void EncryptRSCloudUserName(string userName) => RSCloudUserName_Encrypted = Encrypt(userName);

        public string DecryptRSCloudPassword() => Decrypt(RSCloudPassword_Encrypted);
        public void EncryptRSCloudPassword(string password) => RSCloudPassword_Encrypted = Encrypt(password);

    }


}
