/*
 * Adapts the abstract Repository to a Marten document session. Writes are only queued in that
 * session and reach the database when the owning session saves its changes.
 */
using Marten;
using GaltaRen.Model;
using System.Linq;

namespace GaltaRen.DataAccess
{
    public class MartenRepository<T> : Repository<T> where T : PersistentModel
    {
        private readonly IDocumentSession _documentSession;

        public MartenRepository(IDocumentSession documentSession)
        {
            this._documentSession = documentSession;
        }

        protected override IQueryable<T> Query => _documentSession.Query<T>();
        
        protected override T InsertCore(T t)
        {
            // Store is an upsert in Marten, so inserting and updating share the same call.
            _documentSession.Store(t); 
            return t;
        }

        protected override T UpdateCore(T t)
        {
            _documentSession.Store(t);
            return t;
        }

        protected override void DeleteAllCore()
        {
            // Deletes every document of type T whose Id is not null; like Store, it runs only when
            // the session is saved.
            _documentSession.DeleteWhere<T>(x => x.Id != null);
        }
    }
}
