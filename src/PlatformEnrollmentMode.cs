using HSUtils;
namespace CMSPlatformMethods
{
    #region ENUMS

    /// <summary>
    /// Defines the Supported Enrollment Mode
    /// </summary>
    public enum PlatformEnrollmentMode
    {
        /// <summary>
        /// Indicates the Enrollment Mode is not set
        /// </summary>
        [StringValue("NOT SET")] NOTSET = 0,
        /// <summary>
        /// Indicates Agile mode of enrollment
        /// </summary>
        [StringValue("AGILE")] AGILE = 1,
        /// <summary>
        /// Indicates the compatibility mode of enrollment
        /// </summary>
        [StringValue("COMPATIBILITY")] COMPATIBILITY = 2,
        /// <summary>
        /// Defines the max limit of the enrollment mode enum.
        /// </summary>
        APPLET_MAX = COMPATIBILITY,
    }
    #endregion ENUMS

}
