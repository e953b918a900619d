/*
 * Immutable record whose positional properties bind to snake_case JSON keys through
 * System.Text.Json attributes, so C# names differ from wire names.
 */
using System.Text.Json.Serialization;

namespace QuaviTec.Core.Licensing;

public sealed record PairingInfo(
    [property: JsonPropertyName("account_id")] long AccountId,
    [property: JsonPropertyName("username")] string Username,
    [property: JsonPropertyName("pairing_key")] string PairingKey,
    [property: JsonPropertyName("entitlement")] int Entitlement,
    [property: JsonPropertyName("created")] bool Created);
