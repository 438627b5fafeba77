using System;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Keeps this device's licence in a file under persistentDataPath, encrypted with LicenseCrypto for
/// SystemInfo.deviceUniqueIdentifier. The file holds the encrypted JSON of a LocalLicense.
/// </summary>
public static class LicenseStore
{
    private const string LicenseFileName = "license.dat";

    [Serializable]
    public class LocalLicense
    {
        public string licenseKey;
        public string uniqueIdentifier;
    }

    public static string FilePath
    {
        get { return Path.Combine(Application.persistentDataPath, LicenseFileName); }
    }

    /// <summary>
    /// Returns the stored licence, or null when there is no licence file. A file that cannot be
    /// decrypted for this device or parsed throws, so callers can tell a broken file from none.
    /// </summary>
    public static LocalLicense Load()
    {
        string path = FilePath;

        if (!File.Exists(path))
        {
            return null;
        }

        string encrypted = File.ReadAllText(path, Encoding.UTF8).Trim();
        string json = LicenseCrypto.Decrypt(encrypted, SystemInfo.deviceUniqueIdentifier);
        return JsonUtility.FromJson<LocalLicense>(json);
    }
}
