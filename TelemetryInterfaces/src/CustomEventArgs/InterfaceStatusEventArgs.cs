/*
 * Event data reporting whether the listening port is open, plus an error message; both are set
 * once in the constructor and cannot change afterward.
 */
using System;

namespace TelemetryInterfaces.CustomEventArgs
{
    public class InterfaceStatusEventArgs : EventArgs
    {
        public bool IsListeningPortOpen { get; private set; }

        /// <summary>
        /// Empty when the port was closed by Stop.
        /// </summary>
        public string ErrorMessage { get; private set; }

        /// <summary>
        /// Omitting errorMessage gives an empty string rather than null.
        /// </summary>
        public InterfaceStatusEventArgs(bool isListeningPortOpen, string errorMessage = "")
        {
            IsListeningPortOpen = isListeningPortOpen;
            ErrorMessage = errorMessage;
        }
    }
}
