using System.Text.Json.Serialization;

namespace WinOneShot;

[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true, AllowTrailingCommas = true)]
[JsonSerializable(typeof(Root))]
[JsonSerializable(typeof(DnsRoot))]
[JsonSerializable(typeof(ApplicationRoot))]
[JsonSerializable(typeof(FeatureRoot))]
[JsonSerializable(typeof(AppxRoot))]
[JsonSerializable(typeof(PresetRoot))]
[JsonSerializable(typeof(CatalogTranslationRoot))]
internal sealed partial class WinOneShotJsonContext : JsonSerializerContext {
}
