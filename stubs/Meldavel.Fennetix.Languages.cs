// Stand-in for the platform's languages module (Meldavel.Fennetix.Languages): message texts.
// A message number is shown as its number with the arguments; a literal message is formatted
// with its arguments.
using System.Linq;
using Meldavel.Core.Utilities;

namespace Meldavel.Fennetix.Languages
{
    public static class MessageContainerList
    {
        public static string GetMessage(ExecutionContext executionContext, int messageNumber, params object[] parameters)
        {
            return "Message " + messageNumber + (parameters == null || parameters.Length == 0 ? "" : ": " + string.Join(", ", parameters.Select(p => p is object[] ? string.Join(", ", (object[])p) : System.Convert.ToString(p))));
        }

        public static string GetMessage(ExecutionContext executionContext, string literal, params object[] parameters)
        {
            return parameters == null || parameters.Length == 0 ? literal : string.Format(literal, parameters);
        }
    }
}
