/*
 * Holds font, size, fill colour and row height settings for a heat-loss spreadsheet as
 * compile-time constants, so their values are copied into calling code when it compiles.
 */
namespace RalteVio.Services
{
    public static class HeatLossExcelStyle
    {
        public const string FontName = "Arial Cyr";
        public const string FallbackFontName = "Arial";
        public const double BaseFontSize = 12;
        public const double FloorFontSize = 16;
        public const double TitleFontSize = 14;
        /// <summary>
        /// The colours are six hex digits with no leading #.
        /// </summary>
        public const string FloorFillColor = "00FF00";
        public const string RoomNameFillColor = "969696";
        public const string CoefFillColor = "800080";
        public const double HeaderRow1Height = 41.25;
        public const double HeaderRow2Height = 64.5;
        public const double DefaultRowHeight = 15;
    }
}
