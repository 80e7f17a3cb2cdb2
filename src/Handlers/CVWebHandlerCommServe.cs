/*
 * Tells whether a user id belongs to a user marked admin in the CommServe's user list.
 */
using CommServeHost;

namespace GALLANIX.WebServer.Handlers
{
    public class CVWebHandlerCommServe
    {
        public bool IsUserCommCellAdmin(int userId, int localeId)
        {
            return CommServe.Current.users.Exists(u => u.userId == userId && u.admin);
        }
    }
}
