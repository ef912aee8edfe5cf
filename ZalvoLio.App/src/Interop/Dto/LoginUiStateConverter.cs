/*
 * Turns the JSON form of a login UI state into one of the LoginUiState variants by reading its
 * string "type" field, and works only in that direction. The whole value is buffered into a
 * JsonDocument first, so the discriminator can be found wherever it sits among the properties.
 * Only the error variant reads a further field.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalvoLio.App.Interop.Dto;

/// <summary>
/// Маппит LoginUiState из Kotlin sealed interface JSON в C# LoginUiState.
///
/// Kotlin sealed-классы сериализуются с полем "type" (discriminator), например:
///   {"type":"idle"}
///   {"type":"loading"}
///   {"type":"success"}
///   {"type":"error","message":"..."}
///   {"type":"password_reset_link_sent"}
/// </summary>
internal sealed class LoginUiStateConverter : JsonConverter<LoginUiState>
{
    public override LoginUiState Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // ParseValue consumes the complete object and leaves the reader past it, as the serializer
        // expects once Read returns.
        using var doc = JsonDocument.ParseValue(ref reader);
        var root = doc.RootElement;

        if (!root.TryGetProperty("type", out var typeProp))
        {
            throw new JsonException("LoginUiState JSON missing 'type' discriminator field. Expected {\"type\":\"idle|loading|...\", ...}");
        }

        // A non-string type value makes GetString throw, while a JSON null yields null and falls
        // to the last arm. For {"type":"error"} with no message, the result is Error with an empty
        // string.
        return typeProp.GetString() switch
        {
            "idle" => new LoginUiState.Idle(),
            "loading" => new LoginUiState.Loading(),
            "waiting_for_telegram" => new LoginUiState.WaitingForTelegram(),
            "waiting_for_device_code" => new LoginUiState.WaitingForDeviceCode(),
            "success" => new LoginUiState.Success(),
            "password_reset_link_sent" => new LoginUiState.PasswordResetLinkSent(),
            "error" => new LoginUiState.Error(
                root.TryGetProperty("message", out var msgProp) ? msgProp.GetString() ?? "" : ""),
            var other => throw new JsonException($"Unknown LoginUiState discriminator: '{other}'. A new variant was added on the Kotlin side — update LoginUiStateConverter."),
        };
    }

    public override void Write(
        Utf8JsonWriter writer,
        LoginUiState value,
        JsonSerializerOptions options)
    {
        // Any attempt to serialize a LoginUiState through this converter fails.
        throw new NotSupportedException("LoginUiState is read-only from FFI");
    }
}
