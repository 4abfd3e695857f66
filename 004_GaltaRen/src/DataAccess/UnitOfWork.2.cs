/*
 * Groups repository work over one Marten document session. The repository created here writes into
 * that session, nothing reaches the database until SaveChangesAsync, and Dispose releases the
 * session.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using Marten;
using GaltaRen.Model;

namespace GaltaRen.DataAccess
{
    public class UnitOfWork : IUnitOfWork
    {
        private readonly IDocumentSession _session;
        private IRepository<ObrefenServer> _obrefenServer;
        private bool _disposed;

        public UnitOfWork(IDocumentStore documentStore)
        {
            // A lightweight session keeps no identity map, and it uses read-committed isolation.
            _session = documentStore.LightweightSession(IsolationLevel.ReadCommitted);
        }

        /// <summary>
        /// The repository is created on first access and cached, so every caller shares one
        /// repository bound to the same session.
        /// </summary>
        public IRepository<ObrefenServer> ObrefenServer => _obrefenServer ?? (_obrefenServer = new MartenRepository<ObrefenServer>(_session));

        public async Task SaveChangesAsync()
        {
            await _session.SaveChangesAsync();
        }

        #region Dispose Pattern

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _session.Dispose();
                }
            }

            _disposed = true;
        }

        #endregion
    }
}
