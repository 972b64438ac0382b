/*
 * Builds a heat-loss workbook with ClosedXML and saves it to the given path. Write fills a single
 * sheet with a title, a two-row header and a total line. WriteRoom adds each room's block below
 * the header and returns the next free row, so each floor's rows follow one another. The floor
 * grouping and the building total come from the results list, and the settings supply the title
 * text and the general coefficient.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ClosedXML.Excel;
using RalteVio.Model;

namespace RalteVio.Services;

/// <summary>
/// Writes the heat-loss report, one sheet in the layout HeatLossExcelStyle describes (no template workbook): a
/// title, two header rows, then per floor a floor row, and per room a room row with its rounded total in the last
/// column, its envelope rows and the rows of infiltration, household gains and the general coefficient; the
/// building's total at the end, typical floors counted as many times as their group has floors.
/// </summary>
public static class HeatLossExcelReportService
{
    public const string SheetName = "Теплопотери";

    /// <summary>The column of the room number, and of every Q, W (the rounded total on a room's row).</summary>
    public const int NumberColumn = 1, HeatLossColumn = 14;

    /// <summary>
    /// There are fourteen captions, one per column from 1 to HeatLossColumn, and they are written
    /// into the third row in this order.
    /// </summary>
    private static readonly string[] Headers =
    {
        "№ пом.", "Наименование помещения", "tв, °C", "Ограждение", "Ориентация", "Размеры a × b, м", "Площадь F, м²",
        "K, Вт/(м²·°C)", "Δt, °C", "n", "β на ориентацию", "β прочие", "1 + Σβ", "Q, Вт"
    };

    /// <summary>
    /// Floors appear in the order in which their first room occurs in results. The folder of the
    /// path is created if it does not exist.
    /// </summary>
    public static void Write(string path, CalculationSettingsDto settings, IList<RoomCalculationResultDto> results)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.AddWorksheet(SheetName);
        sheet.Style.Font.FontName = HeatLossExcelStyle.FontName;
        sheet.Style.Font.FontSize = HeatLossExcelStyle.BaseFontSize;

        var title = sheet.Range(1, 1, 1, HeatLossColumn).Merge();
        // The outdoor temperature is formatted with the invariant culture, so it keeps a dot and
        // one decimal on any machine, for example "-26.0".
        title.Value = "Расчёт теплопотерь: " + settings.HostModelDisplayName + ", связь " + settings.SelectedRevitLinkName +
                      ", " + settings.BuildingUseType + ", tн = " + settings.OutdoorTemperature.ToString("0.0", CultureInfo.InvariantCulture) + " °C";
        title.Style.Font.FontSize = HeatLossExcelStyle.TitleFontSize;
        title.Style.Font.Bold = true;

        // These merged groups match the caption indices. Columns 1–3 describe the room, 4–10 the
        // envelope element and 11–13 the β additions, and column 14 stands alone.
        foreach (var (from, to, caption) in new[] { (1, 3, "Помещение"), (4, 10, "Ограждающая конструкция"), (11, 13, "Добавочные потери") })
            sheet.Range(2, from, 2, to).Merge().Value = caption;
        sheet.Cell(2, HeatLossColumn).Value = "Теплопотери";
        for (int column = 0; column < Headers.Length; column++)
            sheet.Cell(3, column + 1).Value = Headers[column];
        sheet.Row(2).Height = HeatLossExcelStyle.HeaderRow1Height;
        sheet.Row(3).Height = HeatLossExcelStyle.HeaderRow2Height;
        var header = sheet.Range(2, 1, 3, HeatLossColumn).Style;
        header.Font.Bold = true;
        header.Alignment.WrapText = true;
        header.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        header.Alignment.Vertical = XLAlignmentVerticalValues.Center;

        // Data starts at row 4, after the title row and the two header rows.
        int row = 4;
        // GroupBy collects every room with the same OutputLevelName under one floor row, even when
        // those rooms are not adjacent in results.
        foreach (var floor in results.GroupBy(r => r.OutputLevelName))
        {
            var first = floor.First();
            var floorRange = sheet.Range(row, 1, row, HeatLossColumn).Merge();
            // The typical-floor caption is taken from the group's first room: its level names and
            // its multiplier.
            floorRange.Value = first.IsTypicalFloorGroup
                ? floor.Key + " (типовые: " + string.Join(", ", first.TypicalLevelNames) + "; × " + first.TypicalMultiplier + ")"
                : floor.Key;
            floorRange.Style.Font.FontSize = HeatLossExcelStyle.FloorFontSize;
            floorRange.Style.Font.Bold = true;
            floorRange.Style.Fill.BackgroundColor = Color(HeatLossExcelStyle.FloorFillColor);
            row++;

            // WriteRoom returns the row after the room's block, which becomes the start of the
            // next room or floor.
            foreach (var result in floor)
                row = WriteRoom(sheet, row, result, settings);
        }

        sheet.Cell(row, 4).Value = "Итого по зданию, Вт";
        // Each room's rounded total is counted once per floor of its typical group. For example,
        // 1500 W with a multiplier of 3 adds 4500 W to the total.
        sheet.Cell(row, HeatLossColumn).Value = results.Sum(r => r.TotalHeatLossRoundedW * r.TypicalMultiplier);
        sheet.Row(row).Style.Font.Bold = true;
        sheet.Row(row).Height = HeatLossExcelStyle.DefaultRowHeight;

        // The borders span from the header down to the total row, so the title row stays unframed.
        sheet.Range(2, 1, row, HeatLossColumn).Style.Border.InsideBorder = XLBorderStyleValues.Thin;
        sheet.Range(2, 1, row, HeatLossColumn).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        sheet.Column(2).Width = 30;
        sheet.Column(4).Width = 30;
        foreach (int column in new[] { 1, 3, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14 })
            sheet.Column(column).Width = 12;
        foreach (int column in new[] { 7, 8, 11, 12, 13 })
            sheet.Range(4, column, row, column).Style.NumberFormat.Format = "0.00";
        sheet.Range(4, 9, row, 9).Style.NumberFormat.Format = "0.0";
        // The Q column shows whole watts, while the cells keep the one-decimal values written by
        // WriteRoom.
        sheet.Range(4, HeatLossColumn, row, HeatLossColumn).Style.NumberFormat.Format = "0";
        // Freezing three rows keeps the title and both header rows visible while scrolling.
        sheet.SheetView.FreezeRows(3);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        workbook.SaveAs(path);
    }

    /// <summary>
    /// Each room takes 1 + EnvelopeItems.Count + 3 rows: the bold room row, one row per envelope
    /// element, infiltration, household gains, and the coefficient row.
    /// </summary>
    private static int WriteRoom(IXLWorksheet sheet, int row, RoomCalculationResultDto result, CalculationSettingsDto settings)
    {
        sheet.Cell(row, NumberColumn).Value = result.Room.Number;
        sheet.Cell(row, 2).Value = result.Room.Name;
        sheet.Cell(row, 3).Value = result.Room.TemperatureInside;
        sheet.Cell(row, HeatLossColumn).Value = result.TotalHeatLossRoundedW;
        sheet.Range(row, 1, row, HeatLossColumn).Style.Fill.BackgroundColor = Color(HeatLossExcelStyle.RoomNameFillColor);
        sheet.Row(row).Style.Font.Bold = true;
        sheet.Row(row).Height = HeatLossExcelStyle.DefaultRowHeight;
        row++;

        foreach (var item in result.EnvelopeItems)
        {
            // Trim removes the joining space when either the code or the name is empty.
            sheet.Cell(row, 4).Value = (item.ConstructionCode + " " + item.ConstructionName).Trim();
            sheet.Cell(row, 5).Value = item.Orientation ?? "";
            sheet.Cell(row, 6).Value = item.WidthM.ToString("0.00", CultureInfo.InvariantCulture) + " × " + item.HeightM.ToString("0.00", CultureInfo.InvariantCulture);
            sheet.Cell(row, 7).Value = item.AreaM2;
            sheet.Cell(row, 8).Value = item.K;
            sheet.Cell(row, 9).Value = item.DeltaT;
            sheet.Cell(row, 10).Value = item.Quantity;
            sheet.Cell(row, 11).Value = item.AddByOrientation;
            // The "β прочие" column is the sum of the two-external-walls, height and wind
            // additions.
            sheet.Cell(row, 12).Value = item.AddByTwoExternalWalls + item.AddByHeight + item.AddByWind;
            sheet.Cell(row, 13).Value = item.AddTotalCoefficient;
            // The item's heat loss comes from HeatLossCalculationService.ItemHeatLossW and is
            // rounded to 0.1 W.
            sheet.Cell(row, HeatLossColumn).Value = Math.Round(HeatLossCalculationService.ItemHeatLossW(item), 1);
            sheet.Row(row).Height = HeatLossExcelStyle.DefaultRowHeight;
            row++;
        }

        // Household gains are written negated because they reduce the room's loss.
        foreach (var (label, value) in new[] { ("Инфильтрация", result.InfiltrationHeatLossW), ("Бытовые теплопоступления", 0 - result.InternalGainsW) })
        {
            sheet.Cell(row, 4).Value = label;
            sheet.Cell(row, HeatLossColumn).Value = Math.Round(value, 1);
            sheet.Row(row).Height = HeatLossExcelStyle.DefaultRowHeight;
            row++;
        }

        sheet.Cell(row, 4).Value = "Общий коэффициент; итого без округления";
        sheet.Cell(row, 13).Value = settings.GeneralCoefficient;
        sheet.Cell(row, 13).Style.Fill.BackgroundColor = Color(HeatLossExcelStyle.CoefFillColor);
        sheet.Cell(row, 13).Style.Font.FontColor = XLColor.White;
        // This row pairs the general coefficient in column 13 with the unrounded total in column
        // 14, while the room row above shows the rounded total.
        sheet.Cell(row, HeatLossColumn).Value = Math.Round(result.TotalHeatLossRawW, 1);
        sheet.Row(row).Height = HeatLossExcelStyle.DefaultRowHeight;
        return row + 1;
    }

    /// <summary>
    /// Prefixes the '#' that XLColor.FromHtml reads before the hex digits of the HeatLossExcelStyle
    /// colours.
    /// </summary>
    private static XLColor Color(string rgb) => XLColor.FromHtml("#" + rgb);
}
