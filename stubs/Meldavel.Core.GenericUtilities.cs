// Stand-in for the platform's generic utilities (Meldavel.Core.GenericUtilities): search
// parameter lists and sort directions used by the data handlers; states from the data folder
// (StateDTO.json).
using System.Collections.Generic;
using System.Linq;

namespace Meldavel.Core.GenericUtilities
{
    public enum OrderByType { ASC, DESC }

    public class SearchParameterList<T> : List<KeyValuePair<T, string>>
    {
        public void Add(T key, object value) { Add(new KeyValuePair<T, string>(key, value == null ? null : value.ToString())); }
    }

    public class StateDTO
    {
        public int StateId { get; set; } = -1;
        public string Description { get; set; }
    }

    public class StateBL
    {
        public StateBL(int stateId) { GetStateDTO = Meldavel.Core.Utilities.StandInRecords.Get<StateDTO>().FirstOrDefault(x => x.StateId == stateId); }
        public StateDTO GetStateDTO { get; private set; }
    }

    /// <summary>The manager approval sent with a request.</summary>
    public class ApprovalDTO
    {
        public int ApproverId { get; set; } = -1;
    }
}
