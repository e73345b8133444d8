/*
 * Lets a JSON property tell absent apart from present. The factory builds a typed converter for
 * each Optional<T>, and that converter's Read marks any present token as set, while an absent
 * property is never passed to a converter and keeps the default Unset state.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GARVIRIO.NET.Shared.Json;

/// <summary>
/// Represents a field that can be "absent from JSON" (page doesn't process)
/// or "present with value" (page sets/overrides).
/// </summary>
[JsonConverter(typeof(OptionalJsonConverterFactory))]
public readonly struct Optional<T>
{
    private Optional(bool isSet, T? value) { IsSet = isSet; Value = value; }
    public bool IsSet { get; }
    public T? Value { get; }
    /// <summary>
    /// A default struct has IsSet false and Value default, so Unset needs no constructor call and
    /// is what an omitted property ends up holding.
    /// </summary>
    public static Optional<T> Unset => default;
    public static Optional<T> Of(T value) => new(true, value);
}

public class OptionalJsonConverterFactory : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert) =>
        typeToConvert.IsGenericType
        && typeToConvert.GetGenericTypeDefinition() == typeof(Optional<>);

    public override JsonConverter CreateConverter(
        Type typeToConvert, JsonSerializerOptions options)
    {
        var innerType = typeToConvert.GetGenericArguments()[0];
        var converterType = typeof(OptionalJsonConverter<>).MakeGenericType(innerType);
        return (JsonConverter)Activator.CreateInstance(converterType)!;
    }
}

public class OptionalJsonConverter<T> : JsonConverter<Optional<T>>
{
    public override Optional<T> Read(
        ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // An explicit JSON null still counts as set, with a default value; for example "name":
        // null gives IsSet true and Value null.
        if (reader.TokenType == JsonTokenType.Null)
            return Optional<T>.Of(default!);
        return Optional<T>.Of(JsonSerializer.Deserialize<T>(ref reader, options)!);
    }

    public override void Write(
        Utf8JsonWriter writer, Optional<T> value, JsonSerializerOptions options)
    {
        // Unset and set-to-null both write a JSON null, so a reader of the output sees the two
        // states alike.
        if (!value.IsSet || value.Value is null)
            writer.WriteNullValue();
        else
            JsonSerializer.Serialize(writer, value.Value, options);
    }
}
