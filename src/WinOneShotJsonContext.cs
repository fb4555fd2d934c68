#pragma warning disable CSE0003,RS0016,SYSLIB1115
using System.Text.Json.Serialization;

namespace WinOneShot
{
    /// <summary>
    /// Provides JSON serialization and deserialization support for WinOneShot JSON types using source generation.
    /// </summary>
    [JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true, AllowTrailingCommas = true)]
    [JsonSerializable(typeof(Root))]
    [JsonSerializable(typeof(DnsRoot))]
    [JsonSerializable(typeof(ApplicationRoot))]
    [JsonSerializable(typeof(FeatureRoot))]
    [JsonSerializable(typeof(AppxRoot))]
    [JsonSerializable(typeof(PresetRoot))]
    [JsonSerializable(typeof(CatalogTranslationRoot))]
    internal sealed partial class WinOneShotJsonContext : JsonSerializerContext
    {
    }
}
#pragma warning restore CSE0003,RS0016,SYSLIB1115
