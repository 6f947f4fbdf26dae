/*
 * Shared System.Text.Json settings (camelCase names, enums as strings; Opt indented, Compact on
 * one line), plus helpers that read a JSON file or write one via a temporary file.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalneRix.Core;

public static class Json
{
    public static readonly JsonSerializerOptions Opt = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        Converters = { new JsonStringEnumConverter() },
    };
    public static readonly JsonSerializerOptions Compact = new(Opt) { WriteIndented = false };

    public static T? Read<T>(string file) => File.Exists(file) ? JsonSerializer.Deserialize<T>(File.ReadAllText(file), Opt) : default;
    /// <summary>
    /// The text goes fully into file.tmp before the move replaces the target, so the target is
    /// never left half-written by this method.
    /// </summary>
    public static void WriteAtomic<T>(string file, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var tmp = file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(value, Opt));
        File.Move(tmp, file, true);
    }
}
