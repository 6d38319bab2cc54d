/*
 * Termbase connection data returned by ConnectToTermbase: physical name and user id.
 */
namespace Garletor.MultiTerm.Server.WebServices
{
    public class TermbaseConnectionInfo
    {
        public string PhysicalDatabaseName { get; set; }
        public int TermbaseUserId { get; set; }
    }
}
