/*
 * Captures where a log call was made: Site takes the compiler-filled caller member, file path and
 * line number, and derives ComponentName as the file name at the end of that path. ToString turns
 * the location into the single string that EventBase stores as its CallerInfo.
 */
using System.Linq;
using System.Text;

namespace LoggerInterface
{
public struct CallInfo
{
    const string EmptyString = "";

    public string ComponentName { get; set; }
    public string FilePath { get; set; }
    public int LineNumber { get; set; }
    public string MethodName { get; set; }

    public static CallInfo Site(
        [System.Runtime.CompilerServices.CallerMemberName] string memberName = EmptyString,
        [System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = EmptyString,
        [System.Runtime.CompilerServices.CallerLineNumber] int sourceLineNumber = 0)
    {
        return new CallInfo
        {
            MethodName = memberName,
            FilePath = sourceFilePath,
            LineNumber = sourceLineNumber,
            ComponentName = System.IO.Path.GetFileName(sourceFilePath),
        };
    }

    public override string ToString()
    {
        var output = new System.Text.StringBuilder();
        output.Append(this.FilePath + ":");
        output.Append(this.LineNumber.ToString() + " ");
        output.Append(this.MethodName);

        return output.ToString();
    }
}
}
