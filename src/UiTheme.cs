/*
 * Central set of font family names, point sizes and colors for the WinForms UI, plus small
 * factories that build System.Drawing.Font objects from them. Every factory returns a new Font,
 * which is IDisposable, so the caller owns it and is responsible for disposing it. The colors are
 * Color structs, so each read of a field gives the caller its own copy.
 */
using System.Drawing;

namespace LomoType
{
    /// <summary>
    /// 全局字体与配色常量，以及构造字体的 helper。
    /// </summary>
    public static class UiTheme
    {
        // ---- 字体族
        public const string BaseFontFamily = "Microsoft YaHei UI";
        public const string CloseGlyphFontFamily = "Segoe UI";
        public const string CodeFontFamily = "Consolas";

        // ---- 字号
        public const float BaseFontSize = 9f;           // 正文 / label
        public const float DescFontSize = 8f;           // 描述 / 副栏
        public const float StatusFontSize = 10f;        // 状态行
        public const float SubtitleFontSize = 12f;      // 副标题
        public const float CloseGlyphFontSize = 14f;    // 关闭按钮（×）
        public const float AppNameFontSize = 24f;       // 应用名标题
        public const float PairingCodeFontSize = 42f;   // 大号配对码

        // ---- 便捷字体构建 ----

        /// <summary>默认字体：Microsoft YaHei UI 9pt Regular</summary>
        public static Font CreateBase()
        {
            // The size is in points, the Font constructor's default unit, so this gives the 9pt
            // body font. Each call allocates a new Font.
            return new Font(BaseFontFamily, BaseFontSize);
        }

        /// <summary>指定字族 / 字号 / 样式构造字体的 helper</summary>
        public static Font CreateFont(string family, float size, FontStyle style = FontStyle.Regular)
        {
            return new Font(family, size, style);
        }

        /// <summary>基于现有字体改字号/样式的 helper（避免 Font ctor 写死字族）</summary>
        public static Font Sized(Font baseFont, float size, FontStyle style = FontStyle.Regular)
        {
            // Only the family is taken from baseFont; its size and style are dropped.
            // Sized(boldFont, 12f) gives a 12pt Regular font unless a style is passed.
            return new Font(baseFont.FontFamily, size, style);
        }

        /// <summary>基于现有字体加粗（保留字族 + 字号，只改样式）</summary>
        public static Font Bold(Font baseFont)
        {
            // The style argument replaces the old style instead of adding to it, so an italic base
            // font becomes bold but no longer italic.
            return new Font(baseFont, FontStyle.Bold);
        }

        // ---- 配色 ----
        public static readonly Color AccentGreen = Color.FromArgb(52, 199, 89);
        public static readonly Color Background = Color.White;

        // ---- 边框 / 填充 ----
        public static readonly Color BorderDefault = Color.FromArgb(192, 192, 192);
        public static readonly Color BorderHover   = Color.FromArgb(153, 153, 153);
        public static readonly Color BorderLight   = Color.FromArgb(224, 224, 224);
        public static readonly Color FillLight     = Color.FromArgb(245, 245, 245);
        public static readonly Color FocusedFill   = Color.FromArgb(245, 252, 246);
        public static readonly Color DimKnob       = Color.FromArgb(225, 225, 225);

        // ---- 文字 ----
        public static readonly Color TextPrimary    = Color.FromArgb(60, 60, 60);
        public static readonly Color TextSecondary  = Color.FromArgb(96, 96, 96);
        public static readonly Color TextMuted      = Color.FromArgb(160, 160, 160);
        /// <summary>
        /// Color.Gray is the named color (128, 128, 128), which lies between TextSecondary and
        /// TextMuted in lightness.
        /// </summary>
        public static readonly Color TextSubtle     = Color.Gray;
        public static readonly Color TextDisabled   = Color.FromArgb(176, 176, 176);

        // ---- 强调色 ----
        public static readonly Color ErrorRed       = Color.FromArgb(200, 40, 40);
        public static readonly Color DangerRed      = Color.FromArgb(220, 60, 60);
        public static readonly Color TransportInactive = Color.FromArgb(170, 170, 170);

        // ---- 配对蒙层 ----
        public static readonly Color PairingBackground = Color.FromArgb(227, 242, 253);
        public static readonly Color PairingTitleText  = Color.FromArgb(80, 80, 80);
        public static readonly Color PairingCloseIdle  = Color.FromArgb(140, 140, 140);
        public static readonly Color PairingHintText   = Color.FromArgb(120, 120, 120);
        public static readonly Color PairingCodeText   = Color.Black;

        // ---- 控件背景 ----
        public static readonly Color ControlBackground = SystemColors.Control;
    }
}
