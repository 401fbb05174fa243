/*
 * Holds shared protocol constants and JSON options; the Web defaults give camelCase names and
 * case-insensitive property matching.
 */
using System.Text.Json;

namespace Sydatia.Core;

public static class Protocol
{
    public const int DefaultPort = 7788;

    public const int AvatarCount = 16;

    public const int ColorCount = 8;

    public const int MaxSeats = 12;

    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
