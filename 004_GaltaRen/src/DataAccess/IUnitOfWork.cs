/*
 * A disposable scope that exposes an ObrefenServer repository alongside an asynchronous save.
 */
using GaltaRen.Model;
using System;
using System.Threading.Tasks;

namespace GaltaRen.DataAccess
{
    public interface IUnitOfWork : IDisposable
    {
        IRepository<ObrefenServer> ObrefenServer { get; }

        Task SaveChangesAsync();
    }
}
