using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Tea.Deploy.Cli;

/// <summary>
/// Reads and writes release/state.yaml: slug → the tags and tickets per environment. Its YAML
/// settings (camelCase keys, nulls left out) are shared with apps.yaml.
/// </summary>
internal static class StateFile
{
    internal static readonly IDeserializer Deserializer = new DeserializerBuilder()
        .WithNamingConvention(CamelCaseNamingConvention.Instance)
        .IgnoreUnmatchedProperties()
        .Build();

    private static readonly ISerializer Serializer = new SerializerBuilder()
        .WithNamingConvention(CamelCaseNamingConvention.Instance)
        .ConfigureDefaultValuesHandling(DefaultValuesHandling.OmitNull)
        .Build();

    public static async Task<Dictionary<string, ReleaseState>> ReadAsync(string path)
    {
        if (!File.Exists(path)) return new();
        return Deserializer.Deserialize<Dictionary<string, ReleaseState>?>(await File.ReadAllTextAsync(path)) ?? new();
    }

    public static Task WriteAsync(string path, Dictionary<string, ReleaseState> states) => WriteYamlAsync(path, states);

    /// <summary>Writes the value as YAML, creating the folder first.</summary>
    internal static async Task WriteYamlAsync(string path, object value)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (dir is not null) Directory.CreateDirectory(dir);
        await File.WriteAllTextAsync(path, Serializer.Serialize(value));
    }
}
