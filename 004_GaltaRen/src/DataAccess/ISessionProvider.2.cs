/*
 * Creates units of work, the entry point for repository access and saving.
 */
namespace GaltaRen.DataAccess
{
    public interface ISessionProvider
    {
        IUnitOfWork CreateUnitOfWork();
    }
}
