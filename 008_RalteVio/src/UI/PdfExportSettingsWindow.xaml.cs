/*
 * Lets the user edit the PDF export options of one export profile in a dialog. The constructor
 * copies each profile field into a control, and only Apply_Click writes them back, after the zoom
 * and offset fields pass validation. Cancelling or failing validation leaves the profile
 * untouched. The string lists are the fixed choices offered to the user, and the profile stores
 * the chosen string itself rather than an index.
 */
using System;
using System.Collections.Generic;

namespace RalteVio.UI
{
    public partial class PdfExportSettingsWindow : System.Windows.Window
    {
        /// <summary>
        /// Edited in place, so the caller sees the changes through its own reference once the
        /// dialog returns true.
        /// </summary>
        private readonly RalteVio.Model.ExportProfile _profile;

        /// <summary>
        /// A stored value that matches none of these strings leaves its drop-down with no
        /// selection, and Apply_Click then writes that box's default instead.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<string> ZoomTypes { get; } = new[] { "Вписать", "100%", "Заданный масштаб" };
        public System.Collections.Generic.IReadOnlyList<string> Placements { get; } = new[] { "По центру", "Смещение от угла" };
        public System.Collections.Generic.IReadOnlyList<string> Orientations { get; } = new[] { "Автоматически", "Книжная", "Альбомная" };
        public System.Collections.Generic.IReadOnlyList<string> ColorDepths { get; } = new[] { "Цвет", "Оттенки серого", "Чёрные линии" };
        public System.Collections.Generic.IReadOnlyList<string> ExportQualities { get; } = new[] { "72 DPI", "144 DPI", "300 DPI", "600 DPI", "1200 DPI", "2400 DPI", "3600 DPI", "4000 DPI" };
        public System.Collections.Generic.IReadOnlyList<string> RasterQualities { get; } = new[] { "Низкое", "Среднее", "Высокое", "Презентация" };

        public PdfExportSettingsWindow(RalteVio.Model.ExportProfile profile)
        {
            InitializeComponent();
            // Making the window its own data context lets bindings in the window resolve against
            // the choice lists above.
            DataContext = this;
            _profile = profile ?? throw new ArgumentNullException(nameof(profile));

            ZoomTypeBox.SelectedItem = profile.PdfZoomType;
            // Values below 1 are shown as 1, so a stored 0 or -5 appears as "1", which also passes
            // the 1 to 1000 check on Apply.
            ZoomPercentageBox.Text = Math.Max(1, profile.PdfZoomPercentage).ToString(System.Globalization.CultureInfo.CurrentCulture);
            PlacementBox.SelectedItem = profile.PdfPlacement;
            // Up to three decimals in the current culture, so 12.34567 shows as 12.346, or as
            // 12,346 under a culture with a comma separator.
            OffsetXBox.Text = profile.PdfOffsetXMillimeters.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture);
            OffsetYBox.Text = profile.PdfOffsetYMillimeters.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture);
            OrientationBox.SelectedItem = profile.PdfOrientation;
            ColorDepthBox.SelectedItem = profile.PdfColorDepth;
            ExportQualityBox.SelectedItem = profile.PdfExportQuality;
            RasterQualityBox.SelectedItem = profile.RasterQuality;
            // Exactly one of the two radio buttons starts checked, chosen from the profile's
            // raster flag.
            if (profile.RasterPdf) RasterBox.IsChecked = true; else VectorBox.IsChecked = true;

            HideReferencePlanesBox.IsChecked = profile.HideReferencePlanes;
            HideCropBoundariesBox.IsChecked = profile.HideCropBoundaries;
            HideScopeBoxesBox.IsChecked = profile.HideScopeBoxes;
            HideUnreferencedTagsBox.IsChecked = profile.HideUnreferencedViewTags;
            MaskCoincidentLinesBox.IsChecked = profile.MaskCoincidentLines;
            ThinHalftoneBox.IsChecked = profile.ReplaceHalftoneWithThinLines;
            LinksBlueBox.IsChecked = profile.ViewLinksInBlue;
        }

        private void Apply_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // NumberStyles.Integer rejects group separators, so "1 000" fails as well as 0 or
            // 1001. Validation runs before any assignment, so a rejected value changes nothing in
            // the profile.
            if (!int.TryParse(ZoomPercentageBox.Text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out var zoom) || zoom < 1 || zoom > 1000)
            {
                System.Windows.MessageBox.Show(this, "Масштаб должен быть целым числом от 1 до 1000%.", "ZALLAVEL.BIM", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            if (!TryDouble(OffsetXBox.Text, out var x) || !TryDouble(OffsetYBox.Text, out var y))
            {
                System.Windows.MessageBox.Show(this, "Проверьте значения смещения X и Y.", "ZALLAVEL.BIM", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            // A null selection falls back to a fixed default for each box, so an unselected zoom
            // type is stored as "100%".
            _profile.PdfZoomType = ZoomTypeBox.SelectedItem as string ?? "100%";
            _profile.PdfZoomPercentage = zoom;
            _profile.PdfPlacement = PlacementBox.SelectedItem as string ?? "По центру";
            _profile.PdfOffsetXMillimeters = x;
            _profile.PdfOffsetYMillimeters = y;
            _profile.PdfOrientation = OrientationBox.SelectedItem as string ?? "Автоматически";
            _profile.PdfColorDepth = ColorDepthBox.SelectedItem as string ?? "Цвет";
            _profile.PdfExportQuality = ExportQualityBox.SelectedItem as string ?? "300 DPI";
            _profile.RasterQuality = RasterQualityBox.SelectedItem as string ?? "Высокое";
            // A checked vector button always wins, and with neither button checked the profile
            // ends up vector.
            _profile.RasterPdf = RasterBox.IsChecked == true;
            if (VectorBox.IsChecked == true) _profile.RasterPdf = false;
            _profile.HideReferencePlanes = HideReferencePlanesBox.IsChecked == true;
            _profile.HideCropBoundaries = HideCropBoundariesBox.IsChecked == true;
            _profile.HideScopeBoxes = HideScopeBoxesBox.IsChecked == true;
            _profile.HideUnreferencedViewTags = HideUnreferencedTagsBox.IsChecked == true;
            _profile.MaskCoincidentLines = MaskCoincidentLinesBox.IsChecked == true;
            _profile.ReplaceHalftoneWithThinLines = ThinHalftoneBox.IsChecked == true;
            _profile.ViewLinksInBlue = LinksBlueBox.IsChecked == true;
            // Setting DialogResult closes the modal dialog and makes ShowDialog return true.
            DialogResult = true;
        }

        /// <summary>
        /// Tries the current culture first, then retries with commas turned into dots under the
        /// invariant culture. Under a dot-decimal culture "2,5" fails the first attempt, because
        /// Float does not allow group separators, and then parses as 2.5. Null input fails both
        /// attempts.
        /// </summary>
        private static bool TryDouble(string value, out double result)
        {
            if (double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out result)) return true;
            return double.TryParse(value?.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out result);
        }
    }
}
