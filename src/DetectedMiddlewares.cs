using System.Collections.Generic;

namespace CMSPlatformMethods
{
    /// <summary>
    /// Provides the details of the middlewares detected
    /// </summary>
    public class DetectedMiddlewares
    {
        /// <summary>
        /// <para>Here,</para>
        /// <para>Key:</para>
        /// <para>The key is the UUID of the middleware</para>
        /// <para>Value:</para>
        /// <para>The value is a dictionary containing the details for the detected middlweare.</para>
        /// </summary>
        public Dictionary<string, MiddlewareDetails> Middlewares;

        /// <summary>
        /// Constructor of the class
        /// </summary>
        public DetectedMiddlewares()
        {
            // Starts with an empty dictionary so callers can add or look up entries without a null
            // check. Keys compare case-sensitively, so UUIDs differing only in case are stored as
            // separate middlewares.
            Middlewares = new Dictionary<string, MiddlewareDetails>();
        }
    }
}
