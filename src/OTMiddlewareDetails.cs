/*
 * Adds no members, so it carries exactly the inherited MiddlewareDetails fields under its own
 * type.
 */
using Newtonsoft.Json;

namespace CMSPlatformMethods
{
    public class OTMiddlewareDetails : MiddlewareDetails 
    {
  
    }
}
