/*
 * Produces device display names: this machine's trimmed name (with a fixed fallback when blank)
 * and cleaned-up reported names, where a blank becomes a placeholder.
 */
using System;

namespace NativeAotPlayer.Core;

/// <summary>
/// Provides names that identify the Windows client.
/// </summary>
public static class DeviceIdentity
{
    public const string WindowsFallbackName = "Windows 客户端";

    public static string WindowsName =>
        string.IsNullOrWhiteSpace(Environment.MachineName)
            ? WindowsFallbackName
            : Environment.MachineName.Trim();

    public static string GetDisplayName(string? reportedName)
    {
        if (string.IsNullOrWhiteSpace(reportedName))
        {
            return "未命名设备";
        }

        var trimmed = reportedName.Trim();
        // The trimmed name is compared exactly, and either of these two names is replaced by this
        // machine's name.
        return trimmed is "AudioX 直播音频助手" or "玄鹤声卡检测工具"
            ? WindowsName
            : trimmed;
    }
}
