/*
 * Loads a device identity saved as JSON at a given path, or creates a new one and writes it there
 * when the file is missing, is malformed JSON, or holds an invalid address or blank secret. Create
 * makes a nine-digit address and a Base64 secret from 32 random bytes. LoadOrCreate checks the
 * loaded address with IsValidAddress. FormattedAddress splits the address into three-digit groups
 * for display.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace DallaTra.Core;

/// <summary>
/// Stable local identity. The address is intentionally
/// numeric and chunkable; the secret is generated from a cryptographic RNG.
/// </summary>
public sealed record DeviceIdentity(string Address, string Secret, DateTimeOffset CreatedAt)
{
    private const int AddressLength = 9;

    public static DeviceIdentity Create()
    {
        // The upper bound is exclusive, so the value runs from 100000000 to 999999999: always nine
        // digits with no leading zero, which satisfies IsValidAddress.
        var address = RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000)
            .ToString();
        // 32 bytes encode to a 44-character Base64 string.
        var secret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        return new DeviceIdentity(address, secret, DateTimeOffset.UtcNow);
    }

    public static DeviceIdentity LoadOrCreate(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        if (File.Exists(filePath))
        {
            try
            {
                var existing = JsonSerializer.Deserialize<DeviceIdentity>(File.ReadAllText(filePath));
                // A record that parses but fails these checks falls through, and its file is
                // overwritten with a fresh identity.
                if (existing is not null && IsValidAddress(existing.Address) &&
                    !string.IsNullOrWhiteSpace(existing.Secret))
                {
                    return existing;
                }
            }
            catch (JsonException)
            {
                // Replace corrupt local state below.
            }
        }

        var created = Create();
        var directory = Path.GetDirectoryName(filePath);
        // A bare file name gives an empty directory, so nothing is created.
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(filePath, JsonSerializer.Serialize(created, new JsonSerializerOptions
        {
            WriteIndented = true,
        }));

        return created;
    }

    public static bool IsValidAddress(string address) =>
        address is { Length: AddressLength } && address.All(char.IsAsciiDigit);

    /// <summary>
    /// "123456789" becomes "123 456 789".
    /// </summary>
    public string FormattedAddress => $"{Address[..3]} {Address[3..6]} {Address[6..]}";
}
