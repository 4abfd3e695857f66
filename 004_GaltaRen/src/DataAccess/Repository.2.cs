/*
 * Base repository that stamps UTC audit times on writes and answers reads through a LINQ Query
 * supplied by a subclass. The subclass also performs the actual insert, update and delete-all.
 * Reads run the query on a thread-pool task and materialise the results into lists.
 */
using GaltaRen.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace GaltaRen.DataAccess
{
    public abstract class Repository<T> : IRepository<T> where T : PersistentModel
    {
        protected abstract IQueryable<T> Query { get; }
        protected abstract T InsertCore(T t);
        protected abstract T UpdateCore(T t);
        protected abstract void DeleteAllCore();

        public T Insert(T t)
        {
            t.CreatedDate = DateTime.UtcNow;
            // Copying CreatedDate means a new record starts with identical creation and
            // modification times.
            t.ModifiedDate = t.CreatedDate;
            return InsertCore(t);
        }

        public T Update(T t)
        {
            t.ModifiedDate = DateTime.UtcNow;
            return UpdateCore(t);
        }

        public void DeleteAll()
        {
            DeleteAllCore();
        }

        public async Task<T> GetById(Guid id)
        {
            return await Task.Run(() => Query.FirstOrDefault(x => x.Id == id));
        }

        public async Task<IEnumerable<T>> GetAllRaw()
        {
            return await Task.Run(() => Query.ToList());
        }

        public async Task<IEnumerable<T>> GetAll(int? top = null, int? skip = null)
        {
            // Paging defaults to skip 0 and take int.MaxValue. For example, GetAll(10, 20) returns
            // the 21st to 30th records ordered by ModifiedDate, oldest first.
            return await Task.Run(() => Query.OrderBy(a=>a.ModifiedDate)
                .Skip(skip ?? PagingConstants.NoSkip).Take(top ?? PagingConstants.DefaultPageSize)
                .ToList());
        }

        public async Task<IEnumerable<T>> GetWhere(Expression<Func<T, bool>> expression, int? top = null,
            int? skip = null)
        {
            // Unlike GetAll, filtered results are ordered by Id, so paging follows Id order rather
            // than time.
            return await Task.Run(() => Query.Where(expression).OrderBy(a=>a.Id)
                .Skip(skip ?? PagingConstants.NoSkip).Take(top ?? PagingConstants.DefaultPageSize).ToList());
        }
    }
}
