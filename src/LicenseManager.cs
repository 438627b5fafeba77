using System;
using UnityEngine;

/// <summary>
/// The licence state of this run. isActive is false until something licenses the software; the
/// stored key is read through LicenseStore.
/// </summary>
public class LicenseManager : MonoBehaviour
{
    public bool isActive;

    /// <summary>
    /// The stored licence's key, or "" when there is none or the licence file cannot be read.
    /// </summary>
    public string GetCurrentLicenseKey()
    {
        LicenseStore.LocalLicense license;

        try
        {
            license = LicenseStore.Load();
        }
        catch (Exception exception)
        {
            Debug.LogWarning("[LicenseManager] Could not read the local licence: " + exception.Message);
            return string.Empty;
        }

        if (license == null || license.licenseKey == null)
        {
            return string.Empty;
        }

        return license.licenseKey;
    }
}
