// Stand-in for the platform's generic utilities (Meldavel.Core.GenericUtilities): search
// parameter lists and sort directions used by the data handlers.
using System.Collections.Generic;

namespace Meldavel.Core.GenericUtilities
{
    public enum OrderByType { ASC, DESC }

    public class SearchParameterList<T> : List<KeyValuePair<T, string>>
    {
        public void Add(T key, object value) { Add(new KeyValuePair<T, string>(key, value == null ? null : value.ToString())); }
    }
}
