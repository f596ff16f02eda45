using Newtonsoft.Json;
using System;

namespace CMSPlatformMethods
{
    /// <summary>
    /// Additional information for the detected middleware. 
    /// </summary>
    public class MiddlewareDetails
    {
        /// <summary>
        /// Specifies if middleware is detected. 
        /// </summary>
        public string Detected;
        /// <summary>
        /// Specifies the UUID for the middleware detected. 
        /// </summary>
        public string UUID;

        /// <summary>
        /// Indicates the name of middleware. 
        /// </summary>
        public string Name;

        /// <summary>
        /// Indicates the publisher name of the middleware. 
        /// </summary>
        public string Publisher;

        /// <summary>
        /// Indicates the platform "Gen1","Gen2","Gen3"
        /// </summary>
        public string Platform;

        /// <summary>
        /// Indicates the display version of the middleware. 
        /// </summary>
        public string DisplayVersion;

        /// <summary>
        /// Indicates the Version number of the middleware.
        /// </summary>
        public int VersionMajor;

        /// <summary>
        /// Indicates the minor version number of the middleware.
        /// </summary>
        public int VersionMinor;

        /// <summary>
        /// Indicates the revision of the middleware.
        /// </summary>
        public string Revision;

        /// <summary>
        /// Indicates the build number of the middleware.
        /// </summary>
        public string BuildNo;
    }
}
