/*
 * Stores the wallpaper, theme and effects settings in appearance.json and turns the chosen theme
 * into brushes in the WPF application resources. Load and Save normalize the settings and write
 * them back the same way the main settings service does. ApplyTheme picks one of four fixed
 * palettes by theme name and scales the palette's alpha values by the effects intensity through
 * GetAlpha. It then replaces the named brush resources, so XAML that uses them through
 * DynamicResource restyles at once. Nothing is applied when no Application instance exists.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using Jallezo.Wpf.Models;

namespace Jallezo.Wpf.Services;

public static class AppearanceService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Kept apart from settings.json and resolved under the app folder on every access.
    /// </summary>
    private static string SettingsFilePath =>
        Path.Combine(AppPaths.AppFolder, "appearance.json");

    /// <summary>
    /// A missing file is created with defaults, and a file that deserializes to null is replaced by
    /// defaults. In both cases the normalized result is written back before it is returned.
    /// </summary>
    public static AppAppearanceSettings Load()
    {
        try
        {
            AppPaths.EnsureFolders();

            if (!File.Exists(SettingsFilePath))
            {
                var defaults = new AppAppearanceSettings();
                Save(defaults);
                return defaults;
            }

            var json = File.ReadAllText(SettingsFilePath);
            var settings = JsonSerializer.Deserialize<AppAppearanceSettings>(json, JsonOptions)
                ?? new AppAppearanceSettings();

            settings = Normalize(settings);
            Save(settings);
            return settings;
        }
        catch (Exception ex)
        {
            // The defaults are returned without saving, so a malformed file stays on disk
            // unchanged.
            AppLogger.Error("Failed to load appearance settings. Using defaults.", ex);
            return new AppAppearanceSettings();
        }
    }

    /// <summary>
    /// Normalize returns the same instance, so the caller's object is modified in place.
    /// </summary>
    public static void Save(AppAppearanceSettings settings)
    {
        try
        {
            AppPaths.EnsureFolders();
            settings = Normalize(settings);

            var json = JsonSerializer.Serialize(settings, JsonOptions);
            File.WriteAllText(SettingsFilePath, json);
        }
        catch (Exception ex)
        {
            AppLogger.Error("Failed to save appearance settings.", ex);
        }
    }

    /// <summary>
    /// Chooses a palette by exact, case-sensitive theme name. Any name not matched here, including
    /// the "Neon plava" default set by Normalize, uses the default branch.
    /// </summary>
    public static void ApplyTheme(AppAppearanceSettings settings)
    {
        settings = Normalize(settings);
        // Passed to GetAlpha for every translucent color below and to the accent line. Opaque
        // colors built with FromRgb ignore it.
        var intensity = settings.EffectiveEffectsIntensity;

        Color accent;
        Color accentStrong;
        Color accentSoft;
        Color sidebar;
        Color topbar;
        Color border;
        Color glassStart;
        Color glassEnd;
        Color modalStart;
        Color modalEnd;

        switch (settings.SelectedTheme)
        {
            case "Smaragdna":
                accent = Color.FromRgb(99, 245, 200);
                accentStrong = Color.FromRgb(0, 224, 160);
                accentSoft = Color.FromArgb(GetAlpha(34, intensity), 99, 245, 200);
                sidebar = Color.FromArgb(GetAlpha(176, intensity), 8, 24, 22);
                topbar = Color.FromArgb(GetAlpha(181, intensity), 10, 26, 24);
                border = Color.FromRgb(47, 102, 89);
                glassStart = Color.FromArgb(GetAlpha(212, intensity), 12, 27, 24);
                glassEnd = Color.FromArgb(GetAlpha(184, intensity), 8, 18, 17);
                modalStart = Color.FromArgb(GetAlpha(240, intensity), 13, 29, 26);
                modalEnd = Color.FromArgb(GetAlpha(234, intensity), 8, 17, 16);
                break;

            case "Crimson crvena":
                accent = Color.FromRgb(255, 122, 122);
                accentStrong = Color.FromRgb(255, 59, 59);
                accentSoft = Color.FromArgb(GetAlpha(34, intensity), 255, 122, 122);
                sidebar = Color.FromArgb(GetAlpha(176, intensity), 26, 11, 18);
                topbar = Color.FromArgb(GetAlpha(181, intensity), 28, 13, 21);
                border = Color.FromRgb(107, 56, 66);
                glassStart = Color.FromArgb(GetAlpha(212, intensity), 26, 13, 21);
                glassEnd = Color.FromArgb(GetAlpha(184, intensity), 16, 8, 14);
                modalStart = Color.FromArgb(GetAlpha(240, intensity), 29, 15, 24);
                modalEnd = Color.FromArgb(GetAlpha(234, intensity), 18, 9, 16);
                break;

            case "Tehnička srebrna":
                accent = Color.FromRgb(214, 230, 242);
                accentStrong = Color.FromRgb(158, 192, 213);
                accentSoft = Color.FromArgb(GetAlpha(34, intensity), 214, 230, 242);
                sidebar = Color.FromArgb(GetAlpha(176, intensity), 17, 22, 28);
                topbar = Color.FromArgb(GetAlpha(181, intensity), 18, 24, 31);
                border = Color.FromRgb(82, 98, 112);
                glassStart = Color.FromArgb(GetAlpha(212, intensity), 18, 25, 33);
                glassEnd = Color.FromArgb(GetAlpha(184, intensity), 12, 18, 24);
                modalStart = Color.FromArgb(GetAlpha(240, intensity), 19, 27, 35);
                modalEnd = Color.FromArgb(GetAlpha(234, intensity), 13, 20, 26);
                break;

            // The default palette's glass end alpha is 152 and its modal end alpha is 235, while
            // the other themes use 184 and 234.
            default:
                accent = Color.FromRgb(98, 231, 255);
                accentStrong = Color.FromRgb(0, 217, 255);
                accentSoft = Color.FromArgb(GetAlpha(34, intensity), 98, 231, 255);
                sidebar = Color.FromArgb(GetAlpha(176, intensity), 11, 20, 32);
                topbar = Color.FromArgb(GetAlpha(181, intensity), 12, 21, 33);
                border = Color.FromRgb(49, 73, 95);
                glassStart = Color.FromArgb(GetAlpha(212, intensity), 17, 26, 37);
                glassEnd = Color.FromArgb(GetAlpha(152, intensity), 7, 13, 19);
                modalStart = Color.FromArgb(GetAlpha(240, intensity), 14, 23, 33);
                modalEnd = Color.FromArgb(GetAlpha(235, intensity), 10, 17, 24);
                break;
        }

        // Each call replaces the resource entries with new brushes. XAML bound with
        // DynamicResource follows the change, but a StaticResource lookup that was already
        // resolved keeps the old brush.
        SetSolidColorBrushColor("AccentBrush", accent);
        SetSolidColorBrushColor("AccentStrongBrush", accentStrong);
        SetSolidColorBrushColor("AccentSoftBrush", accentSoft);
        SetSolidColorBrushColor("SidebarBrush", sidebar);
        SetSolidColorBrushColor("TopbarBrush", topbar);
        SetSolidColorBrushColor("CardBorderBrush", border);

        SetGradientBrush("GlassPanelBrush", glassStart, glassEnd);
        SetGradientBrush("ModalPanelBrush", modalStart, modalEnd);
        SetAccentLineBrush(accent, intensity);
    }

    /// <summary>
    /// Gives a blank wallpaper and theme their defaults and clamps EffectsIntensity to 0–100; it
    /// returns the same object it received.
    /// </summary>
    private static AppAppearanceSettings Normalize(AppAppearanceSettings settings)
    {
        if (string.IsNullOrWhiteSpace(settings.SelectedWallpaper))
            settings.SelectedWallpaper = "wallpaper.mp4";

        if (string.IsNullOrWhiteSpace(settings.SelectedTheme))
            settings.SelectedTheme = "Neon plava";

        if (settings.EffectsIntensity < 0)
            settings.EffectsIntensity = 0;

        if (settings.EffectsIntensity > 100)
            settings.EffectsIntensity = 100;

        return settings;
    }

    /// <summary>
    /// Blends between fully opaque and the palette alpha. Intensity 0 gives 255 and 100 gives the
    /// original value. For example, original 176 at intensity 50 gives 255 − (int)(79 × 0.5) = 255
    /// − 39 = 216.
    /// </summary>
    private static byte GetAlpha(byte originalAlpha, int intensity)
    {
        intensity = Math.Clamp(intensity, 0, 100);

        if (intensity <= 0)
            return 255;

        var ratio = intensity / 100d;
        var newAlpha = 255 - (int)((255 - originalAlpha) * ratio);
        return (byte)Math.Clamp(newAlpha, 0, 255);
    }

    /// <summary>
    /// Freezing makes the brush immutable, so WPF can share it across threads and skip change
    /// tracking.
    /// </summary>
    private static void SetSolidColorBrushColor(string resourceKey, Color color)
    {
        if (Application.Current == null)
            return;

        var brush = new SolidColorBrush(color);
        if (brush.CanFreeze)
            brush.Freeze();

        Application.Current.Resources[resourceKey] = brush;
    }

    /// <summary>
    /// A diagonal gradient from top-left to bottom-right with the two colors at the ends.
    /// </summary>
    private static void SetGradientBrush(string resourceKey, Color start, Color end)
    {
        if (Application.Current == null)
            return;

        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 1)
        };

        brush.GradientStops.Add(new GradientStop(start, 0));
        brush.GradientStops.Add(new GradientStop(end, 1));

        if (brush.CanFreeze)
            brush.Freeze();

        Application.Current.Resources[resourceKey] = brush;
    }

    private static void SetAccentLineBrush(Color accent, int intensity)
    {
        if (Application.Current == null)
            return;

        // Uses the raw intensity rather than GetAlpha: at 10 or below the line's centre alpha is
        // 68, above that it is 170.
        var centerAlpha = intensity <= 10 ? (byte)68 : (byte)170;

        // A horizontal gradient, transparent at both ends and peaking in the accent color at the
        // midpoint.
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 0)
        };

        brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, accent.R, accent.G, accent.B), 0));
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(centerAlpha, accent.R, accent.G, accent.B), 0.5));
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, accent.R, accent.G, accent.B), 1));

        if (brush.CanFreeze)
            brush.Freeze();

        Application.Current.Resources["AccentLineBrush"] = brush;
    }
}
