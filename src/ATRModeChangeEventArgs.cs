using System;

namespace CMSPlatformMethods
{
    /// <summary>
    /// Defines the details of the ATRModeChanged Event
    /// </summary>
    public class ATRModeChangeEventArgs : EventArgs
    {
        /// <summary>
        /// Current ATR middleware detection mode
        /// </summary>
        public SmartCardPlatformConfig.ATRMode AtrModeSet;
    }
}
