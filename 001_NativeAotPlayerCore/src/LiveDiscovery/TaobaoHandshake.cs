using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace NativeAotPlayer.Core.LiveDiscovery;

/// <summary>Cookie and token headers used for Taobao Live requests.</summary>
public sealed record TaobaoHandshake(string Cookie, string Token);
