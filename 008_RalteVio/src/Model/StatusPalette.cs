/*
 * Maps a task status string to background, text and border brushes for WPF. Each of the three
 * methods normalizes the status by trimming and upper-casing it, then switches over the same
 * groups of status words, so several spellings share one tone, for example "ВЫПОЛНЕНА",
 * "ВЫПОЛНЕНО" and "ГОТОВО". Any other value, including null or empty, falls to the default
 * colours. Every call builds a new frozen brush from a hex string.
 */
using System;
using System.Windows.Media;

namespace RalteVio.Model
{
    /// <summary>
    /// Цвета дизайн-системы: пастельные фоны, читаемый цвет текста,
    /// лёгкая граница. Один статус — один тон во всех окнах.
    /// </summary>
    internal static class StatusPalette
    {
        public static Brush Background(string status)
        {
            // Example: " в работе " trims and upper-cases to "В РАБОТЕ", which shares its colour
            // with "ВЗЯТА В РАБОТУ".
            switch (Normalize(status))
            {
                case "НОВАЯ": return Solid("#E8EEF5");
                case "В РАБОТЕ":
                case "ВЗЯТА В РАБОТУ": return Solid("#E7F0FF");
                case "НА ДОРАБОТКЕ":
                case "НА ПРОВЕРКЕ": return Solid("#FFF4DC");
                case "ВЫПОЛНЕНА":
                case "ВЫПОЛНЕНО":
                case "ГОТОВО": return Solid("#E6F2E4");
                case "ОТМЕНЕНА":
                case "ОТМЕНЕНО": return Solid("#F3E8E7");
                default: return Solid("#EEF1EF");
            }
        }

        /// <summary>
        /// Uses the same status groups as Background; a new status word has to be added to all
        /// three switches to keep its tones consistent.
        /// </summary>
        public static Brush Foreground(string status)
        {
            switch (Normalize(status))
            {
                case "НОВАЯ": return Solid("#3D5A73");
                case "В РАБОТЕ":
                case "ВЗЯТА В РАБОТУ": return Solid("#2A5480");
                case "НА ДОРАБОТКЕ":
                case "НА ПРОВЕРКЕ": return Solid("#78550D");
                case "ВЫПОЛНЕНА":
                case "ВЫПОЛНЕНО":
                case "ГОТОВО": return Solid("#28551F");
                case "ОТМЕНЕНА":
                case "ОТМЕНЕНО": return Solid("#8B3F3A");
                default: return Solid("#44534C");
            }
        }

        public static Brush Border(string status)
        {
            switch (Normalize(status))
            {
                case "НОВАЯ": return Solid("#B7C7D6");
                case "В РАБОТЕ":
                case "ВЗЯТА В РАБОТУ": return Solid("#A8C2E0");
                case "НА ДОРАБОТКЕ":
                case "НА ПРОВЕРКЕ": return Solid("#E5B856");
                case "ВЫПОЛНЕНА":
                case "ВЫПОЛНЕНО":
                case "ГОТОВО": return Solid("#A8C99A");
                case "ОТМЕНЕНА":
                case "ОТМЕНЕНО": return Solid("#D2A8A5");
                default: return Solid("#C9D1CE");
            }
        }

        private static string Normalize(string status)
        {
            // Null becomes empty text, which matches no case and reaches default; ToUpperInvariant
            // keeps the result independent of the current culture.
            return (status ?? "").Trim().ToUpperInvariant();
        }

        private static Brush Solid(string hex)
        {
            var brush = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(hex));
            // Freezing makes the brush read-only, so it can be used from threads other than the
            // one that created it.
            brush.Freeze();
            return brush;
        }
    }
}
