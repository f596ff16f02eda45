// Stand-in for the maker's smart-card configuration library: only the ATR detection modes that
// CMSPlatformMethods uses.
using HSUtils;

namespace SmartCardPlatformConfig
{
    /// <summary>
    /// ATR middleware detection modes.
    /// </summary>
    public enum ATRMode
    {
        SCP_NOTSET = 0,
        [StringValue("GEMSAFE")] SCP_GEMSAFE = 1,
        [StringValue("PIVMINIDRIVER")] SCP_PIVMINIDRIVER = 2,
    }
}
