// Stand-in for the platform's languages module (Meldavel.Fennetix.Languages): message texts.
// A message number is shown as its number with the arguments; a literal message gets its
// arguments in place of &1, &2, ... Languages of a site come from the data folder (LanguageContainerDTO.json).
using System.Collections.Generic;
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
            string message = literal;
            for (int i = (parameters == null ? 0 : parameters.Length); i > 0; i--)
            {
                message = message.Replace("&" + i, System.Convert.ToString(parameters[i - 1]));
            }
            return message;
        }
    }

    public class LanguageContainerDTO
    {
        public int LanguageId { get; set; } = -1;
        public string LanguageCode { get; set; }
        public int SiteId { get; set; } = -1;
    }

    public class LanguageContainerDTOCollection
    {
        public LanguageContainerDTOCollection(List<LanguageContainerDTO> languageContainerDTOList) { LanguageContainerDTOList = languageContainerDTOList; }
        public List<LanguageContainerDTO> LanguageContainerDTOList { get; set; }
    }

    public static class LanguageContainerList
    {
        public static LanguageContainerDTOCollection GetLanguageContainerDTOCollection(int siteId)
        {
            return new LanguageContainerDTOCollection(StandInRecords.Get<LanguageContainerDTO>().Where(x => x.SiteId == -1 || x.SiteId == siteId).ToList());
        }
    }
}
