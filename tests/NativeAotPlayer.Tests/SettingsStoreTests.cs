/*
 * Tests that a SettingsStore writes settings and that a separate store reading the same path loads
 * an equal AppSettings. A missing file, malformed JSON, a JSON null or a partial object each load
 * as AppSettings.Default.
 */
using NativeAotPlayer.Core;

namespace NativeAotPlayer.Tests;

public class SettingsStoreTests
{
    [Fact]
    public void Saved_settings_load_back()
    {
        using TempDirectory folder = new();
        // Several fields, including an enum and a TimeSpan, are set away from their defaults so
        // the round trip has to carry them.
        AppSettings settings = AppSettings.Default with
        {
            BrowserPath = "/usr/bin/chromium",
            HeadlessBrowser = true,
            CaptureTimeout = TimeSpan.FromSeconds(12),
            BrowserEngine = BrowserEngine.ExternalCdp,
            Theme = ThemePreference.Dark
        };

        // The "s" subfolder does not exist yet, so Save has to create it.
        new SettingsStore(folder.File("s/settings.json")).Save(settings);

        // A new store instance is used, so the result comes from the file rather than anything
        // held in memory.
        Assert.Equal(settings, new SettingsStore(folder.File("s/settings.json")).Load());
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{not json")]
    [InlineData("null")]
    [InlineData("""{"BrowserPath":null,"HeadlessBrowser":false,"CaptureTimeout":"00:00:30","NativeLibraryDirectory":null,"LicenseServerUrl":null}""")]
    public void Missing_corrupt_or_partial_file_gives_the_defaults(string? content)
    {
        using TempDirectory folder = new();
        // The null row writes nothing, which exercises the missing-file path.
        if (content is not null) File.WriteAllText(folder.File("settings.json"), content);

        Assert.Equal(AppSettings.Default, new SettingsStore(folder.File("settings.json")).Load());
    }
}
