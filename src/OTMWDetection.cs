/*
 * Wraps one OTMiddlewareDetails record, which Newtonsoft.Json reads and writes under the JSON key
 * OTMiddleware.
 */
using Newtonsoft.Json;

namespace CMSPlatformMethods
{
    public class OTMWDetection
    {
        [JsonProperty("OTMiddleware")]
        public OTMiddlewareDetails OTMiddlewareDetails;
    }
}
