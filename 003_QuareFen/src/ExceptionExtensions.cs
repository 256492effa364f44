/*
 * Builds one text dump of an exception followed by each inner exception in turn, writing each
 * one's ToString under its own dashed header line, outermost first.
 */
using System;
using System.Text;

internal static class ExceptionExtensions
{
    internal static string RecursiveMessageDump(this Exception ex)
    {
        StringBuilder messageDump = new StringBuilder();
        messageDump.AppendLine(@"---------- EXCEPTION -----------");
        messageDump.AppendLine(ex.ToString());

        for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
        {
            messageDump.AppendLine(@"----------------- InnerException -------------------");
            messageDump.AppendLine(inner.ToString());
        }

        return messageDump.ToString();
    }
}
