using System.Text.Json;
using System.Text.Json.Serialization;

namespace Elladex.TenantTransfer;

/// <summary>
/// Настройки JSON полезной нагрузки журнала входящих и результатов событий: та же форма, что у
/// сообщений на шине.
/// </summary>
public static class TransferJson
{
    /// <summary>Общие настройки сериализации.</summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };
}
