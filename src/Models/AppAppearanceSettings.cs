/*
 * Appearance choices with defaults. EffectiveEffectsIntensity returns EffectsIntensity unchanged,
 * without clamping.
 */
namespace Jallezo.Wpf.Models;

public class AppAppearanceSettings
{
    public string SelectedWallpaper { get; set; } = "wallpaper.mp4";
    public string SelectedTheme { get; set; } = "Neon plava";
    public int EffectsIntensity { get; set; } = 100;

    public int EffectiveEffectsIntensity => EffectsIntensity;
}
