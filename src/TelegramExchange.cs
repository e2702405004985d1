/*
 * Carries one long id that System.Text.Json reads and writes as "telegram_id".
 */
using System.Text.Json.Serialization;

namespace VeldeRia
{
    /// <summary>
    /// Being a record, two instances with equal TelegramId compare equal.
    /// </summary>
    internal sealed record TelegramExchange([property: JsonPropertyName("telegram_id")] long TelegramId);
}
