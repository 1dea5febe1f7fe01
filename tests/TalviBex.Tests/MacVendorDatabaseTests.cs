/*
 * Checks that MacVendorDatabase.Find accepts colon, hyphen and dot notation. It must return null
 * for an address whose first octet 02 marks it as locally administered, for one with only five
 * octets, and for null.
 */
using TalviBex.Core.NetworkScanning;

namespace TalviBex.Tests;

public class MacVendorDatabaseTests
{
    [Fact]
    public void FindsTheVendorOfTheLongestAssignedPrefix()
    {
        Assert.Equal("Ayecom Technology Co., Ltd.", MacVendorDatabase.Find("00:1a:2b:3c:4d:5e"));
        Assert.Equal("IOG Products LLC", MacVendorDatabase.Find("20-85-93-B1-22-33"));
        Assert.Equal("2M Technology", MacVendorDatabase.Find("70B3.D571.9ABC"));
    }

    [Fact]
    public void ReturnsNullForLocalMalformedOrMissingAddresses()
    {
        Assert.Null(MacVendorDatabase.Find("02:1A:2B:3C:4D:5E"));
        Assert.Null(MacVendorDatabase.Find("00:1A:2B:3C:4D"));
        Assert.Null(MacVendorDatabase.Find(null));
    }
}
