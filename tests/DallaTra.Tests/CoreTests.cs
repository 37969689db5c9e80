using System.Text.Json;
using DallaTra.Core;

namespace DallaTra.Tests;

public sealed class CoreTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("dallatra-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void LoadOrCreate_CreatesAnIdentityAndGivesItBackFromTheSameFile()
    {
        var path = Path.Combine(_folder, "default", "device.json");

        var created = DeviceIdentity.LoadOrCreate(path);
        var loaded = DeviceIdentity.LoadOrCreate(path);

        Assert.Matches("^[1-9][0-9]{8}$", created.Address);
        Assert.False(string.IsNullOrWhiteSpace(created.Secret));
        Assert.Equal(created, loaded);
    }

    [Theory]
    [InlineData("{ not json")]
    [InlineData("""{"Address":"12345","Secret":"s","CreatedAt":"2026-01-01T00:00:00+00:00"}""")]
    public void LoadOrCreate_ReplacesACorruptFileOrABadAddress(string content)
    {
        var path = Path.Combine(_folder, "device.json");
        File.WriteAllText(path, content);

        var identity = DeviceIdentity.LoadOrCreate(path);

        Assert.True(DeviceIdentity.IsValidAddress(identity.Address));
        Assert.Equal(identity, DeviceIdentity.LoadOrCreate(path));
    }

    [Fact]
    public void FormattedAddress_GroupsTheDigitsInThrees() =>
        Assert.Equal("123 456 789", new DeviceIdentity("123456789", "s", DateTimeOffset.UtcNow).FormattedAddress);

    [Fact]
    public void SignalingMessage_WritesCamelCaseWithoutNullsAndReadsItBack()
    {
        var message = new SignalingMessage { Type = "session_request", TargetAddress = "123456789", Unattended = true };

        var json = message.ToJson();

        Assert.Equal("""{"type":"session_request","targetAddress":"123456789","unattended":true}""", json);
        Assert.Equal(message, SignalingMessage.FromJson(json));
    }

    [Fact]
    public void SignalingMessage_WithoutTypeThrows() =>
        Assert.Throws<JsonException>(() => SignalingMessage.FromJson("""{"address":"123456789"}"""));
}
