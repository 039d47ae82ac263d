/*
 * Describes a JSON document that maps each string key to a list of CommonAddress entries,
 * serialized through a source-generated context that writes indented output.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NativeAotPlayer.Core;

internal sealed record CommonAddressFile(
    Dictionary<string, List<CommonAddress>> Accounts);

[JsonSerializable(typeof(CommonAddressFile))]
[JsonSourceGenerationOptions(WriteIndented = true)]
internal partial class CommonAddressJsonContext : JsonSerializerContext
{
}
