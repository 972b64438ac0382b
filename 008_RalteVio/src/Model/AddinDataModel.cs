/*
 * Declares enums shared by the add-in's models. Every enum here has its first member at 0, set
 * explicitly or implicitly, so a field left at its default holds that first member.
 */
using System.Runtime.CompilerServices;

namespace RalteVio.Model
{
    public enum ArKjDisciplineRole
    {
        Unknown = 0,
        Architecture,
        Structure
    }

    public enum ArKjCheckKind
    {
        Walls = 0,
        Floors,
        Mixed
    }

    public enum ArKjIssueStatus
    {
        New = 0,
        Fixed,
        NoFixNeeded
    }

    /// <summary>
    /// Walls and Floors have the same values here as in ArKjCheckKind, 0 and 1, but this enum has
    /// no Mixed member.
    /// </summary>
    public enum ArKjCheckCategoryKind
    {
        Walls = 0,
        Floors
    }

    /// <summary>
    /// This is the only internal enum in the file; all the others are public.
    /// </summary>
    internal enum DeviceLoginPollKind
    {
        Pending,
        SlowDown,
        Approved,
        Denied,
        Expired,
        Failed
    }

    public enum ExportSourceKind
    {
        All = 0,
        Active,
        Selected,
        PrintSet
    }

    public enum ExportItemKind
    {
        Sheet = 0,
        View,
        Schedule
    }
}
