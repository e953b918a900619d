/*
 * Immutable record describing an account's plan, tier, entitlement and expiry, with each property
 * bound to a snake_case JSON key.
 */
using System.Text.Json.Serialization;

namespace QuaviTec.Core.Licensing;

/// <summary>
/// ExpiresAt stays a raw string rather than a parsed date, and ManagerSessions defaults to 0 when
/// omitted.
/// </summary>
public sealed record PassAccount(
    [property: JsonPropertyName("username")] string Username,
    [property: JsonPropertyName("plan")] string Plan,
    [property: JsonPropertyName("tier")] string Tier,
    [property: JsonPropertyName("tier_label")] string TierLabel,
    [property: JsonPropertyName("entitlement")] int Entitlement,
    [property: JsonPropertyName("expires_at")] string ExpiresAt,
    [property: JsonPropertyName("manager_sessions")] int ManagerSessions = 0);
