/*
 * Holds renumbering options with defaults: empty prefix and suffix, start 1, step 1, width 1, zero
 * decimal places, start-from-selected off and preview on.
 */
namespace RalteVio.Model
{
    public sealed class SheetRenumberSettings
    {
        public string Prefix { get; set; } = string.Empty;
        public string Suffix { get; set; } = string.Empty;
        /// <summary>
        /// Start and step are decimal, so fractional values are allowed.
        /// </summary>
        public decimal StartNumber { get; set; } = 1;
        public int NumberWidth { get; set; } = 1;
        public decimal Step { get; set; } = 1;
        public int DecimalPlaces { get; set; }
        public bool StartFromSelected { get; set; }
        public bool PreviewEnabled { get; set; } = true;
    }
}
