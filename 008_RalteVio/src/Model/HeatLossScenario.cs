/*
 * Names the heat-loss scenarios and picks an Excel template file for each, treating three
 * spellings of the mixed rental-and-housing scenario as one.
 */
using System;

namespace RalteVio.Model
{
    public static class HeatLossScenario
    {
        public const string Housing = "Жилье";
        public const string RentalHousing = "Аренда+Жилье";
        public const string Rental = "Аренда";
        public const string Parking = "Паркинг";

        public const string HousingTemplateFileName = "Talsara_block_1_template.xlsx";
        public const string RentalHousingTemplateFileName = "Talsara_block_rental_housing_template.xlsx";

        public static readonly string[] All = { Housing, RentalHousing, Rental, Parking };

        /// <summary>
        /// Compares case-insensitively against three accepted spellings; null or any other text
        /// gives false.
        /// </summary>
        public static bool IsMixedRentalHousing(string scenario)
        {
            return string.Equals(scenario, RentalHousing, StringComparison.OrdinalIgnoreCase)
                || string.Equals(scenario, "Жилье+Аренда", StringComparison.OrdinalIgnoreCase)
                || string.Equals(scenario, "Жилье + Коммерция", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// "Аренда+Жилье" or "Жилье + Коммерция" selects the rental-housing template; every other
        /// value, including Rental, Parking and null, selects the housing template.
        /// </summary>
        public static string TemplateFileName(string scenario)
        {
            return IsMixedRentalHousing(scenario)
                ? RentalHousingTemplateFileName
                : HousingTemplateFileName;
        }
    }
}
