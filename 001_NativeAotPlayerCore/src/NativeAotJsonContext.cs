using System.Text.Json.Serialization;

namespace NativeAotPlayer.Core;

[JsonSerializable(typeof(AppSettings))]
internal partial class NativeAotJsonContext : JsonSerializerContext
{
}
