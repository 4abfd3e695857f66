/*
 * Base repository that stamps audit dates on writes and implements all reads over an abstract
 * queryable. Subclasses supply the query source and the storage of inserts, updates and deletes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Marten;
using GaltaRen.Model;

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
            // Both dates take the same UTC instant, so a new document starts with CreatedDate
            // equal to ModifiedDate.
            t.CreatedDate = DateTime.UtcNow;
            t.ModifiedDate = t.CreatedDate;
            return InsertCore(t);
        }

        public T Update(T t)
        {
            // CreatedDate is left as the caller passes it; only ModifiedDate moves.
            t.ModifiedDate = DateTime.UtcNow;
            return UpdateCore(t);
        }

        public void DeleteAll()
        {
            DeleteAllCore();
        }

        public async Task<T> GetById(Guid id)
        {
            return await Query.FirstOrDefaultAsync(x => x.Id == id);
        }

        public async Task<IEnumerable<T>> GetAllRaw()
        {
            return await Query.ToListAsync();
        }

        public async Task<IEnumerable<T>> GetAll(int? top = PagingConstants.DefaultPageSize, int? skip = PagingConstants.NoSkip)
        {
            // Paged reads are ordered by ModifiedDate so pages are stable; for example skip 20 and
            // top 10 return the 21st to 30th least recently modified documents.
            return await Query.OrderBy(a => a.ModifiedDate).Skip(skip == null ? PagingConstants.NoSkip : (int)skip).Take(top == null ? PagingConstants.DefaultPageSize : (int)top).ToListAsync();
        }

        public async Task<IEnumerable<T>> GetWhere(Expression<Func<T, bool>> expression, int? top = PagingConstants.DefaultPageSize, int? skip = PagingConstants.NoSkip)
        {
            // Filtered reads are ordered by Id instead, and null top or skip fall back to all rows
            // from the start.
            return await Query.Where(expression).OrderBy(a=>a.Id).Skip(skip == null ? PagingConstants.NoSkip : (int)skip).Take(top == null ? PagingConstants.DefaultPageSize : (int)top).ToListAsync();
        }
    }
}
