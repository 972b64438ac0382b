// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.EditorInput): prompts are answered in turn
// from the answers the host gives (none left = the user cancelled); prompts, answers and messages
// go to the host's writer as the command line would show them.
namespace Autodesk.AutoCAD.EditorInput;

public enum PromptStatus { OK, Cancel }

public sealed class PromptStringOptions
{
    public PromptStringOptions(string message) => Message = message;

    public string Message { get; }
    public bool AllowSpaces { get; set; }
}

public sealed class PromptResult
{
    internal PromptResult(PromptStatus status, string stringResult)
    {
        Status = status;
        StringResult = stringResult;
    }

    public PromptStatus Status { get; }
    public string StringResult { get; }
}

public sealed class Editor
{
    private readonly Queue<string> _answers;
    private readonly TextWriter _output;

    public Editor(IEnumerable<string> answers, TextWriter output)
    {
        _answers = new Queue<string>(answers);
        _output = output;
    }

    public PromptResult GetString(PromptStringOptions options)
    {
        _output.Write(options.Message);
        if (_answers.Count == 0)
        {
            _output.WriteLine("*Cancel*");
            return new PromptResult(PromptStatus.Cancel, "");
        }
        var answer = _answers.Dequeue();
        _output.WriteLine(answer);
        return new PromptResult(PromptStatus.OK, answer);
    }

    public void WriteMessage(string message) => _output.Write(message);
}
