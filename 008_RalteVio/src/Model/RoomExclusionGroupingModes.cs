/*
 * Defines grouping mode names as string constants whose values match their identifiers.
 */
namespace RalteVio.Model
{
    public static class RoomExclusionGroupingModes
    {
        public const string RoomName = "RoomName";
        public const string RoomNameLevel = "RoomNameLevel";
        public const string RoomInstance = "RoomInstance";
    }
}
