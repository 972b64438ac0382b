// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.Runtime): the command attribute a host looks
// for, and the exception AutoCAD throws with its error status.
namespace Autodesk.AutoCAD.Runtime;

[AttributeUsage(AttributeTargets.Method)]
public sealed class CommandMethodAttribute : Attribute
{
    public CommandMethodAttribute(string globalName) => GlobalName = globalName;

    public string GlobalName { get; }
}

public enum ErrorStatus { InvalidInput, DuplicateRecordName, KeyNotFound, NullObjectId, NullExtents, NotApplicable }

public class Exception : System.Exception
{
    public Exception(ErrorStatus errorStatus) : base("e" + errorStatus) => ErrorStatus = errorStatus;

    public ErrorStatus ErrorStatus { get; }
}
