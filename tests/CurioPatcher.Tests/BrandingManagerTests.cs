/*
 * Checks that a branding.json laid in the Branding folder beside the test binaries overrides only
 * the keys it names, while the other BrandConfig properties keep the values a fresh BrandConfig
 * has. It also checks that TryGetBrandedFile returns the full path of a file present in that
 * folder and false for one that is absent.
 */
using Xunit;

namespace CurioPatcher.Tests;

public class BrandingManagerTests
{
    // BrandingManager is one instance per process: the folder is laid before its first use, and no other test uses it.
    [Fact]
    public void BrandingFileSetsItsKeysAndTheRestKeepTheirDefaults()
    {
        var folder = Path.Combine(AppContext.BaseDirectory, "Branding");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "branding.json"), """{"patcherTitle":"Acme Updater","clientTitle":"Acme","windowWidth":640,"progressColor":"#FF00FF00"}""");
        File.WriteAllText(Path.Combine(folder, "patcher.png"), "png");
        // The delete makes the negative lookup below hold even if an earlier run left a brand.ico
        // in the folder; the folder was just created, so the call has a directory to look in.
        File.Delete(Path.Combine(folder, "brand.ico"));

        var branding = BrandingManager.Instance;
        var config = branding.Config;
        // A new BrandConfig supplies the expected defaults, so the test follows them if they
        // change instead of hard-coding them.
        var defaults = new BrandingManager.BrandConfig();

        Assert.Equal(("Acme Updater", "Acme", 640, "#FF00FF00"), (config.PatcherTitle, config.ClientTitle, config.WindowWidth, config.ProgressColor));
        Assert.Equal((defaults.BorderColor, defaults.BorderWidth, defaults.TextColor, defaults.BackgroundColor, defaults.WindowHeight, defaults.ProgressPos),
            (config.BorderColor, config.BorderWidth, config.TextColor, config.BackgroundColor, config.WindowHeight, config.ProgressPos));
        Assert.True(branding.TryGetBrandedFile("patcher.png", out var logo));
        Assert.Equal(Path.Combine(folder, "patcher.png"), logo);
        Assert.False(branding.TryGetBrandedFile("brand.ico", out _));
    }
}
