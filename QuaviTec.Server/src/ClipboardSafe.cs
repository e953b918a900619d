using System.Windows;

namespace QuaviTec.Server;

/// <summary>클립보드 읽기 — 다른 프로그램이 잡고 있거나 쓸 수 없으면 빈 글자.</summary>
public static class ClipboardSafe
{
    public static string GetTextOrEmpty()
    {
        try { return Clipboard.ContainsText() ? Clipboard.GetText() : ""; }
        catch { return ""; }
    }
}
