/*
 * Detects rebar elements and reads per-bar centerline curves from them by reflection, so missing
 * Rebar members lead to empty results instead of binding errors. IsRebar gates both geometry
 * methods. EnumerateBarPositions walks the positions, skips bars that don't exist and asks
 * GetPositionCurves for each position's curves. GetPositionCurves tries two method names with one
 * fixed signature. IsVisibleInView is a separate check of hidden state, category visibility and
 * bounding box.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace RalteVio.Services
{
    internal static class RebarGeometryHelper
    {
        private const long RebarCategoryId = -2009000L;

        public static bool IsRebar(Element? element)
        {
            if (element == null)
            {
                return false;
            }

            // Compares full type names instead of using a type test. Elements of any other type
            // fall through to the category-id check.
            if (element.GetType().FullName == typeof(Rebar).FullName)
            {
                return true;
            }

            return element.Category is { } category
                && RevitElementId.Long(category.Id) == RebarCategoryId;
        }

        public static bool IsVisibleInView(Element? element, View view)
        {
            if (element == null || view == null)
            {
                // A null element or view counts as visible.
                return true;
            }

            try
            {
                if (element.IsHidden(view))
                {
                    return false;
                }

                if (element.Category != null && view.GetCategoryHidden(element.Category.Id))
                {
                    return false;
                }

                // Visible only if a bounding box exists for the view, or failing that the model
                // bounding box.
                return (element.get_BoundingBox(view) ?? element.get_BoundingBox(null)) != null;
            }
            catch
            {
                // При ошибке стадии/сложной геометрии считаем элемент видимым.
                return true;
            }
        }

        /// <summary>
        /// Non-rebar elements give an empty sequence. If reflection throws partway, the positions
        /// collected so far are still returned.
        /// </summary>
        public static IEnumerable<BarPositionGeometry> EnumerateBarPositions(Element? element)
        {
            if (!IsRebar(element))
            {
                return Array.Empty<BarPositionGeometry>();
            }

            var result = new List<BarPositionGeometry>();
            try
            {
                // A missing property yields 0 positions and an empty result.
                var count = GetIntProperty(element!, "NumberOfBarPositions");
                for (var position = 0; position < count; position++)
                {
                    // Without DoesBarExistAtPosition, every position reads as absent and is
                    // skipped.
                    if (!GetBoolMethod(element!, "DoesBarExistAtPosition", position))
                    {
                        continue;
                    }

                    // Positions with no curves are left out, so PositionIndex values can have
                    // gaps.
                    var curves = GetPositionCurves(element!, position, suppressHooks: false);
                    if (curves != null && curves.Count > 0)
                    {
                        result.Add(new BarPositionGeometry(position, curves));
                    }
                }
            }
            catch
            {
                // API арматуры может быть недоступно в некоторых версиях.
            }

            return result;
        }

        public static IList<Curve> GetPositionCurves(Element? element, int position, bool suppressHooks = false)
        {
            if (!IsRebar(element))
            {
                return Array.Empty<Curve>();
            }

            // The transformed variant is tried first. The arguments are three bools with hook
            // suppression second, then the multiplanar option including all curves, then the
            // position.
            var names = new[] { "GetTransformedCenterlineCurves", "GetCenterlineCurves" };
            var types = new[]
            {
                typeof(bool),
                typeof(bool),
                typeof(bool),
                typeof(MultiplanarOption),
                typeof(int)
            };
            var values = new object[] { false, suppressHooks, false, MultiplanarOption.IncludeAllMultiplanarCurves, position };

            var type = element!.GetType();
            foreach (var name in names)
            {
                // The lookup needs exactly these parameter types; a name without that overload is
                // skipped.
                var method = type.GetMethod(name, types);
                if (method == null)
                {
                    continue;
                }

                // Exceptions from the call are not caught here; EnumerateBarPositions catches
                // them.
                var invoked = method.Invoke(element, values);
                if (invoked is IList<Curve> curves)
                {
                    return curves;
                }

                // Other curve sequences are copied into a list.
                if (invoked is IEnumerable<Curve> enumerable)
                {
                    return enumerable.ToList();
                }
            }

            return Array.Empty<Curve>();
        }

        private static int GetIntProperty(object target, string name)
        {
            var property = target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            if (property == null)
            {
                return 0;
            }

            // A null value converts to 0.
            return Convert.ToInt32(property.GetValue(target), CultureInfo.InvariantCulture);
        }

        private static bool GetBoolMethod(object target, string name, int argument)
        {
            var method = target.GetType().GetMethod(name, new[] { typeof(int) });
            // A missing method counts as false.
            return method != null
                && Convert.ToBoolean(method.Invoke(target, new object[] { argument }), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Pairs a bar position index with that bar's curves.
        /// </summary>
        public sealed class BarPositionGeometry
        {
            public BarPositionGeometry(int positionIndex, IList<Curve> curves)
            {
                PositionIndex = positionIndex;
                Curves = curves;
            }

            public int PositionIndex { get; }

            public IList<Curve> Curves { get; }
        }
    }
}
