using System.Windows;
using System.Windows.Media;
using RdpClient.Core.Settings;

namespace RdpClient.Wpf.Services;

/// <summary>
/// The accent colour: "System" (the Windows accent) or one of <see cref="AccentPresets.All"/>.
/// </summary>
/// <remarks>
/// The Fluent theme makes its accent brushes from the <see cref="SystemColors"/> accent keys when its file loads,
/// through its own colour keys by StaticResource: setting those colour keys later changes no brush. A preset
/// therefore puts its shades under the SystemColors keys in the application's resources, which resource lookup
/// searches before the system's, and has the theme file loaded again; "System" removes them.
/// </remarks>
public static class AccentService
{
    /// <summary>The accent the theme now shows; the theme App.xaml loads shows the Windows one.</summary>
    private static string _applied = AccentPresets.System;

    /// <summary>Applies the accent; the same accent again changes nothing. Call on the dispatcher.</summary>
    public static void Apply(string accent)
    {
        var name = AccentPresets.Clean(accent);
        if (name == _applied)
            return;
        _applied = name;

        var resources = Application.Current.Resources;
        var preset = AccentPresets.All.FirstOrDefault(p => p.Name == name).Color;
        // The shades step towards white (Light1-3, used on dark backgrounds) and black (Dark1-3, on light ones).
        var shades = new (ResourceKey Key, double White, double Black)[]
        {
            (SystemColors.AccentColorKey, 0, 0),
            (SystemColors.AccentColorLight1Key, 0.25, 0), (SystemColors.AccentColorLight2Key, 0.5, 0), (SystemColors.AccentColorLight3Key, 0.75, 0),
            (SystemColors.AccentColorDark1Key, 0, 0.25), (SystemColors.AccentColorDark2Key, 0, 0.5), (SystemColors.AccentColorDark3Key, 0, 0.75),
        };
        foreach (var (key, white, black) in shades)
        {
            if (preset is null)
                resources.Remove(key);
            else
                resources[key] = Shade((Color)ColorConverter.ConvertFromString(preset), white, black);
        }
        AppearanceService.Reload();
    }

    private static Color Shade(Color c, double white, double black)
    {
        byte Mix(byte v) => (byte)Math.Round((v + (255 - v) * white) * (1 - black));
        return Color.FromRgb(Mix(c.R), Mix(c.G), Mix(c.B));
    }
}
