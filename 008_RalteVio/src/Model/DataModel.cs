/*
 * Declares model enums for dimension references, envelope constructions and cell states. Only
 * ExteriorCellState is a bit-flag set.
 */
using System;
using System.Runtime.CompilerServices;

namespace RalteVio.Model
{
    public enum AlongLineReferenceMode
    {
        Axis = 0,
        Surface = 1
    }

    public enum DimensionReferenceKind
    {
        GridAxis = 0,
        ElementAxis,
        FamilyCenter,
        PlanarFace,
        RebarPosition,
        /// <summary>
        /// Unknown is the last member here, with implicit value 5, whereas in
        /// EnvelopeConstructionType it is 0.
        /// </summary>
        Unknown
    }

    public enum EnvelopeConstructionType
    {
        Unknown = 0,
        ExteriorWall,
        Window,
        ExteriorDoor,
        GroundFloor,
        FirstFloorSlab,
        Roof,
        LoggiaExteriorWall,
        LoggiaWindow,
        LoggiaDoor
    }

    /// <summary>
    /// Each state is a separate bit, so one cell can combine several; for example, Occupied | Room
    /// is 5.
    /// </summary>
    [Flags]
    internal enum ExteriorCellState
    {
        Empty = 0,
        Occupied = 1,
        Exterior = 2,
        Room = 4,
        OpenVoid = 8
    }
}
