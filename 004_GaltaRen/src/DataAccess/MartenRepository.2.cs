/*
 * Marten-backed repository. Reads query the session's documents of type T, and inserts, updates
 * and deletes are queued in the shared session until that session is saved.
 */
using System.Linq;
using Marten;
using GaltaRen.Model;

namespace GaltaRen.DataAccess
{
    public class MartenRepository<T> : Repository<T> where T : PersistentModel
    {
        private readonly IDocumentSession _documentSession;

        public MartenRepository(IDocumentSession documentSession)
        {
            _documentSession = documentSession;
        }

        protected override IQueryable<T> Query => _documentSession.Query<T>();

        protected override T InsertCore(T t)
        {
            // Store upserts, so insert and update behave the same here.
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
            // Id is a non-nullable Guid, so this predicate matches every document of type T.
            _documentSession.DeleteWhere<T>(x => x.Id != null);
        }
    }
}
