/*
 * Checks two library parts without a scene: LicenseCrypto's encryption keyed by a device string,
 * and StyleLibrary's lookup and update by drain style.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using DrainPlan;
using UnityEngine;
using Xunit;

public class LibraryTests
{
    [Fact]
    public void LicenceEncryptionRoundTripsForTheSameDeviceOnly()
    {
        string cipher = LicenseCrypto.Encrypt("{\"licenseKey\":\"ABCD-1234\"}", "device-one");
        Assert.NotEqual("{\"licenseKey\":\"ABCD-1234\"}", cipher);
        Assert.Equal("{\"licenseKey\":\"ABCD-1234\"}", LicenseCrypto.Decrypt(cipher, "device-one"));
        // Decrypting for another device either throws, leaving other null, or yields different
        // text; in both cases the plain text must not come back.
        string other = null;
        try { other = LicenseCrypto.Decrypt(cipher, "device-two"); }
        catch (CryptographicException) { }
        Assert.NotEqual("{\"licenseKey\":\"ABCD-1234\"}", other);
    }

    [Fact]
    public void StyleLibraryKeepsTheFirstEntryPerStyleAndUpdatesTheSharedOne()
    {
        var library = ScriptableObject.CreateInstance<StyleLibrary>();
        var first = new DrainConfig { drainStyle = DrainStyle.Gully, styleColor = Color.red };
        var duplicate = new DrainConfig { drainStyle = DrainStyle.Gully, styleColor = Color.blue };
        // A null entry and a second Gully entry test that lookup skips nulls and returns the first
        // match.
        library.styles = new List<DrainConfig> { first, null, duplicate };

        Assert.Same(first, library.GetStyle(DrainStyle.Gully));
        Assert.Null(library.GetStyle(DrainStyle.Soakaway));

        // The update writes into the first Gully entry only, so the duplicate keeps its blue.
        library.UpdateStyle(DrainStyle.Gully, SewerType.Stormwater, Color.green, new Vector2(450, 450));
        Assert.Equal(SewerType.Stormwater, first.sewerType);
        Assert.Equal(Color.green, library.GetStyle(DrainStyle.Gully).styleColor);
        Assert.Equal(new Vector2(450, 450), first.styleSizeMM);
        Assert.Equal(Color.blue, duplicate.styleColor);
    }
}
