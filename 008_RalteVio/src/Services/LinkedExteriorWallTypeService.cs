using System;
using System.Linq;
using Autodesk.Revit.DB;
using RalteVio.Model;

namespace RalteVio.Services
{
    /// <summary>The wall types the user marked in «Наружные стены» as the exterior contour of the AR link.</summary>
    public class LinkedExteriorWallTypeService
    {
        /// <summary>The wall's type name is one of the selected names (trimmed, ignoring case); none selected, none is.</summary>
        public bool IsWallTypeSelected(Wall wall, ExteriorWallTypeSettings settings)
        {
            string typeName = wall?.WallType?.Name?.Trim();
            return !string.IsNullOrEmpty(typeName) && settings?.SelectedWallTypeNames != null &&
                   settings.SelectedWallTypeNames.Any(name => string.Equals(name?.Trim(), typeName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
