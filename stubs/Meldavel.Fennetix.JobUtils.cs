// Stand-in for the platform's job utilities (Meldavel.Fennetix.JobUtils): the external-system
// synch log entry that fiscalization posting returns.
namespace Meldavel.Fennetix.JobUtils
{
    public class ExSysSynchLogDTO
    {
        public string FennetixObjectGuid { get; set; }
        public string Status { get; set; }
        public bool IsSuccessFul { get; set; }
        public string Data { get; set; }
    }
}
