using TeldeVia.Core.Helpers.Keygen;

namespace TeldeVia.Tests;

public class LicensingTests
{
    [Fact]
    public void KeyFormCheckAcceptsOnlyTheKeygenShape()
    {
        Assert.True(LicenseKeyHelper.TrySanitizeAndValidate(" a1b2c3-D4E5F6-g7h8i9-J0K1L2-m3n4o5-P6 ", out var sanitized));
        Assert.Equal("A1B2C3-D4E5F6-G7H8I9-J0K1L2-M3N4O5-P6", sanitized);

        Assert.False(LicenseKeyHelper.IsValid("A1B2C3-D4E5F6-G7H8I9-J0K1L2-M3N4O5"));
        Assert.False(LicenseKeyHelper.IsValid("A1B2C3-D4E5F6-G7H8I9-J0K1L2-M3N4O5-P6X"));
        Assert.False(LicenseKeyHelper.IsValid("a1b2c3-d4e5f6-g7h8i9-j0k1l2-m3n4o5-p6"));
    }
}
