// STAND-IN for the WPF-UI library (theme colours). The WPF-UI package is not served by the
// package registry here; this fills in the brush keys the app and the stand-in styles look up.
using System.Windows;
using System.Windows.Media;

namespace Wpf.Ui.Appearance
{
    public enum ApplicationTheme { Light, Dark }
}

namespace Wpf.Ui.Markup
{
    using Wpf.Ui.Appearance;

    /// <summary>Theme brushes for the chosen <see cref="Theme"/>. Changing Theme replaces the
    /// brushes, so DynamicResource users follow.</summary>
    public class ThemesDictionary : ResourceDictionary
    {
        private ApplicationTheme _theme;

        public ThemesDictionary() => Fill();

        public ApplicationTheme Theme
        {
            get => _theme;
            set { _theme = value; Fill(); }
        }

        /// <summary>
        /// This stub fills only the brushes below. The library's ThemesDictionary loads a whole
        /// theme resource file, so a key it defines can be missing here.
        /// </summary>
        private void Fill()
        {
            bool dark = _theme == ApplicationTheme.Dark;
            // key                                               light        dark
            Set("TextFillColorPrimaryBrush",                     0xE4000000, 0xFFFFFFFF, dark);
            Set("TextFillColorSecondaryBrush",                   0x9E000000, 0xC5FFFFFF, dark);
            Set("TextFillColorTertiaryBrush",                    0x72000000, 0x87FFFFFF, dark);
            Set("TextOnAccentFillColorPrimaryBrush",             0xFFFFFFFF, 0xFF000000, dark);
            Set("ApplicationBackgroundBrush",                    0xFFF3F3F3, 0xFF202020, dark);
            Set("CardBackgroundFillColorDefaultBrush",           0xFFFFFFFF, 0xFF2B2B2B, dark);
            Set("ControlFillColorDefaultBrush",                  0xFFFBFBFB, 0xFF2D2D2D, dark);
            Set("SubtleFillColorSecondaryBrush",                 0x0A000000, 0x0FFFFFFF, dark);
            Set("ControlStrokeColorDefaultBrush",                0x29000000, 0x29FFFFFF, dark);
            Set("AccentFillColorDefaultBrush",                   0xFF005FB8, 0xFF60CDFF, dark);
            Set("SystemFillColorSuccessBrush",                   0xFF0F7B0F, 0xFF6CCB5F, dark);
            Set("SystemFillColorCautionBrush",                   0xFF9D5D00, 0xFFFCE100, dark);
            Set("SystemFillColorCriticalBrush",                  0xFFC42B1C, 0xFFFF99A4, dark);
            Set("SystemFillColorAttentionBrush",                 0xFF005FB8, 0xFF60CDFF, dark);
            Set("SystemFillColorSuccessBackgroundBrush",         0xFFDFF6DD, 0xFF393D1B, dark);
            Set("SystemFillColorCautionBackgroundBrush",         0xFFFFF4CE, 0xFF433519, dark);
            Set("SystemFillColorCriticalBackgroundBrush",        0xFFFDE7E9, 0xFF442726, dark);
            Set("SystemFillColorAttentionBackgroundBrush",       0xFFF6F6F6, 0xFF2E2E2E, dark);
        }

        private void Set(string key, uint light, uint dark, bool useDark)
        {
            uint c = useDark ? dark : light;
            var brush = new SolidColorBrush(Color.FromArgb((byte)(c >> 24), (byte)(c >> 16), (byte)(c >> 8), (byte)c));
            brush.Freeze();
            this[key] = brush;
        }
    }
}
