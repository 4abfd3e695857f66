/*
 * Wraps one Marten session and the repositories built on it, so their queued writes are committed
 * together by SaveChangesAsync.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using Marten;
using GaltaRen.Model;

namespace GaltaRen.DataAccess
{
    public interface IUnitOfWork : IDisposable
    {
        Task SaveChangesAsync();

        IRepository<ObrefenServer> ObrefenServer { get; }
    }

    public class UnitOfWork : IUnitOfWork
    {
        private readonly IDocumentSession _session;

        private IRepository<ObrefenServer> _obrefenServer;
 
        private bool _disposed;

        public UnitOfWork(IDocumentStore documentStore)
        {
            // A lightweight session has no identity map; each query returns new objects, under
            // read-committed isolation.
            _session = documentStore.LightweightSession(IsolationLevel.ReadCommitted);
        }

        /// <summary>
        /// Created once on first use and then reused, so every write through it shares this unit's
        /// session.
        /// </summary>
        public IRepository<ObrefenServer> ObrefenServer => _obrefenServer ?? (_obrefenServer = new MartenRepository<ObrefenServer>(_session));
       
        public async Task SaveChangesAsync()
        {
            await _session.SaveChangesAsync();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Dispose is idempotent; later calls find _disposed set and leave the session alone.
            if (!_disposed)
            {
                if (disposing)
                {
                    _session.Dispose();
                }
            }

            this._disposed = true;
        }
    }
}
