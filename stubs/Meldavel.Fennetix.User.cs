// Stand-in for the platform's user module (Meldavel.Fennetix.User): users from the data folder
// (UserDTO.json) and the user container (UserContainerDTO.json), searched by site and user id.
using System.Collections.Generic;
using System.Linq;
using Meldavel.Core.Utilities;

namespace Meldavel.Fennetix.User
{
    public class UserDTO
    {
        public int UserId { get; set; } = -1;
        public string LoginId { get; set; }
    }

    public class Users
    {
        public Users(ExecutionContext executionContext, int userId, bool loadChildRecords = false)
        {
            UserDTO = StandInRecords.Get<UserDTO>().FirstOrDefault(x => x.UserId == userId);
        }
        public UserDTO UserDTO { get; private set; }
    }

    public class UserContainerDTO
    {
        public int UserId { get; set; } = -1;
        public string LoginId { get; set; }
        public int SiteId { get; set; } = -1;
    }

    public class UserContainerDTOCollection
    {
        public UserContainerDTOCollection(List<UserContainerDTO> userContainerDTOList) { UserContainerDTOList = userContainerDTOList; }
        public List<UserContainerDTO> UserContainerDTOList { get; set; }
    }

    public static class UserContainerList
    {
        private static IEnumerable<UserContainerDTO> OfSite(int siteId)
        {
            return StandInRecords.Get<UserContainerDTO>().Where(x => siteId == -1 || x.SiteId == -1 || x.SiteId == siteId);
        }

        public static UserContainerDTO GetUserContainerDTO(int siteId, int userId) { return OfSite(siteId).FirstOrDefault(x => x.UserId == userId); }
        public static UserContainerDTOCollection GetUserContainerDTOCollection(int siteId) { return new UserContainerDTOCollection(OfSite(siteId).ToList()); }
    }
}
