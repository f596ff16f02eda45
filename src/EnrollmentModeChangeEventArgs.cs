using System;

namespace CMSPlatformMethods
{
    /// <summary>
    /// Defines the details of the EnorllmentModeChanged Event
    /// </summary>
    public class EnrollmentModeChangeEventArgs : EventArgs
    {
        /// <summary>
        /// Current enrollment mode
        /// </summary>
        public PlatformEnrollmentMode enrollmentModeSet;
    }
}
