using Autodesk.Revit.DB;

namespace RalteVio.Services;

internal static partial class MultiConnectService
{
    /// <summary>
    /// The equipment's level: its own, else the level its level parameters name (the instance's level, its
    /// reference level, the schedule level of a work-plane-based instance), else any element-id parameter named
    /// as a level. InvalidElementId when none names a level of the document.
    /// </summary>
    private static ElementId LevelOf(Element element)
    {
        if (IsLevel(element.Document, element.LevelId))
        {
            return element.LevelId;
        }
        return FirstLevel(element,
            BuiltInParameter.FAMILY_LEVEL_PARAM,
            BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM,
            BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM);
    }

    /// <summary>
    /// The level a main's parameters name when it has no reference level: its reference level parameter, else
    /// any element-id parameter named as a level.
    /// </summary>
    private static ElementId LevelFromParameters(MEPCurve main)
    {
        return main == null
            ? ElementId.InvalidElementId
            : FirstLevel(main, BuiltInParameter.RBS_START_LEVEL_PARAM);
    }

    private static ElementId FirstLevel(Element element, params BuiltInParameter[] parameters)
    {
        foreach (BuiltInParameter parameter in parameters)
        {
            ElementId id = LevelParameter(element.get_Parameter(parameter));
            if (IsLevel(element.Document, id))
            {
                return id;
            }
        }
        foreach (Parameter parameter in element.Parameters)
        {
            if (!IsLevelName(parameter))
            {
                continue;
            }
            ElementId id = LevelParameter(parameter);
            if (IsLevel(element.Document, id))
            {
                return id;
            }
        }
        return ElementId.InvalidElementId;
    }
}
