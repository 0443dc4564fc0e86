/*
 * Returns an identifier that is generated as a GUID on first request and stored in
 * Xamarin.Essentials Preferences under "my_device_id", so later calls return the same value.
 */
using System;
using Xamarin.Essentials;

namespace TuneItYourself.Helpers
{
    public class DeviceIDHelper
    {
        public static string DeviceID
        {
            get
            {
                try
                {

                    var deviceID = Preferences.Get("my_device_id", string.Empty);

                    if (string.IsNullOrWhiteSpace(deviceID))
                    {
                        deviceID = Guid.NewGuid().ToString();
                        Preferences.Set("my_device_id", deviceID);

                    }

                    return deviceID;
                }
                catch (Exception)
                {
                    // If Preferences access throws, callers get an empty string and no ID.
                    return string.Empty;
                }
            }
        }
    }
}
