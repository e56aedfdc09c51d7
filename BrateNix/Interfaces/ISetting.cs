/*
 * Settings store contract: license state, all individual settings, and lookup of one by name.
 */
using System.Collections.Generic;

namespace BrateNix.Interfaces
{
    public interface ISetting
    {
        Resources.Types.LicenseState LicenseState { get; set; }
        IReadOnlyList<ISpecificSetting> BrateNix { get; }
        ISpecificSetting GetSetting(string settingName);
    }
}
