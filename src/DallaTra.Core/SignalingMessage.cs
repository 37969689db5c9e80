/*
 * Defines one flat message shape for signaling traffic, in which Type gives the kind of message
 * and every other property is optional. ToJson and FromJson share JsonOptions. Web defaults give
 * camelCase names and case-insensitive reading, and null properties are left out on write, so each
 * message carries only the fields it sets.
 */
using System.Text.Json;

namespace DallaTra.Core;

public sealed record SignalingMessage
{
    /// <summary>
    /// One static instance is reused so that reads and writes always use the same naming and null
    /// handling.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    public required string Type { get; init; }

    public string? Address { get; init; }

    public string? Secret { get; init; }

    public string? TargetAddress { get; init; }

    public string? RequesterAddress { get; init; }

    public string? RequesterName { get; init; }

    public string? SessionId { get; init; }

    public string? Reason { get; init; }

    public string? InputKind { get; init; }

    public string? Button { get; init; }

    public double? X { get; init; }

    public double? Y { get; init; }

    public int? KeyCode { get; init; }

    public int? WheelDelta { get; init; }

    public bool? IsDown { get; init; }

    public string? DeviceName { get; init; }

    public string? AppVersion { get; init; }

    public string? AccessUsername { get; init; }

    public string? AccessPassword { get; init; }

    public bool? Unattended { get; init; }

    public string? MediaKind { get; init; }

    public bool? Enabled { get; init; }

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>
    /// A JSON literal null yields null. Malformed input, or input lacking the required Type, throws
    /// JsonException.
    /// </summary>
    public static SignalingMessage? FromJson(string json) =>
        JsonSerializer.Deserialize<SignalingMessage>(json, JsonOptions);
}
