/*
 * Immutable record naming an update's version, SHA-256 hash text and size in bytes, bound to
 * lowercase JSON keys.
 */
using System.Text.Json.Serialization;

namespace QuaviTec.Core.Licensing;

public sealed record UpdateInfo(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("size")] long Size);
