/*
 * Read-only identity details of the running system: user, domain, machine name and service user.
 */
namespace Garvovex.ServiceUtils.Logging.Serilog.InformationProviders
{
    public interface ISystemInfoProvider
    {
        string User { get; }
        string Domain { get; }
        string MachineName { get; }
        string ServiceUser { get; }
    }
}
