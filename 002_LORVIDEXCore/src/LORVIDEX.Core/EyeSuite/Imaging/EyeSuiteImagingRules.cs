using System.Collections.Generic;

namespace LORVIDEX.Core.EyeSuite.Imaging
{
  /// <summary>Which photos may go out at all, before any file is looked at.</summary>
  public static class EyeSuiteImagingRules
  {
    /// <summary>
    /// True when nothing in the row holds the photo back and the device it would be filed under keeps it out of the
    /// Octopus's set, given the clinic's device names.
    /// </summary>
    public static bool IsEligibleForDevice(EyeSuiteImageRecord record, IEnumerable<string> devices)
    {
      if (record == null || record.IsHeld)
        return false;
      List<string> existing = devices == null ? new List<string>() : new List<string>(devices);
      return EyeSuiteImageIdentity.IsSafeDeviceName(EyeSuiteImageIdentity.DeviceNameFor(record, null, existing), existing);
    }
  }
}
