using System.Windows;
using System.Windows.Media;

namespace QuaviTec.Server;

/// <summary>
/// 라이트/다크 전환 — 앱 리소스의 Theme* 브러시를 바꿔 끼운다. 창들은 DynamicResource 로 따라 바뀐다.
/// 기본(라이트)은 App.xaml 에 있고, 바꿀 때마다 지금 브러시를 맡아 두었다가 다음 전환에 되돌린다.
/// </summary>
public static class ThemeManager
{
    private static readonly (string Key, string Color)[] Dark =
    [
        ("ThemeBg", "#1E1F22"), ("ThemeBarBg", "#2B2D31"), ("ThemeSurfaceBg", "#313338"),
        ("ThemeFieldBg", "#383A40"), ("ThemeBtnBg", "#44464D"), ("ThemeFg", "#E6E7E9"),
        ("ThemeFgDim", "#B5BAC1"), ("ThemeFgMuted", "#8E9297"), ("ThemeTitleFg", "#FFFFFF"),
    ];

    private static Dictionary<string, object>? _other;

    public static void Toggle()
    {
        var res = Application.Current.Resources;
        var next = _other ?? Dark.ToDictionary(d => d.Key, d => (object)Brush(d.Color));
        _other = next.Keys.ToDictionary(k => k, k => res[k]);
        foreach (var (key, brush) in next) res[key] = brush;
    }

    private static SolidColorBrush Brush(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }
}
