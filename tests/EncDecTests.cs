using System.Security.Cryptography;
using AlmeLio;
using Xunit;

namespace Tests;

public class EncDecTests
{
    // Stored passwords come back only with the key they were stored under (the UniqueID).
    [Fact]
    public void PasswordDecryptsOnlyWithItsKey()
    {
        string stored = EncDec.EncryptData("camera pass", "unique-id-1");

        Assert.NotEqual("camera pass", stored);
        Assert.Equal("camera pass", EncDec.DecryptData(stored, "unique-id-1"));
        Assert.Null(EncDec.DecryptData(stored, "unique-id-2"));
    }

    // The licence check file must not be accepted once changed.
    [Fact]
    public void ChangedValueIsRefused()
    {
        string value = EncDec.EncryptAuthenticated("638700000000000000", "machine|id");
        char[] c = value.ToCharArray();
        c[^3] = c[^3] == 'A' ? 'B' : 'A';

        Assert.ThrowsAny<CryptographicException>(() => EncDec.DecryptAuthenticated(new string(c), "machine|id"));
    }
}
