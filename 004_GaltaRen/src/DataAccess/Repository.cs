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
            t.CreatedDate = DateTime.UtcNow;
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
            var item = await Query.FirstOrDefaultAsync(x => x.Id == id);
            return item;
        }

        public async Task<IEnumerable<T>> GetAllRaw()
        {
            var items = await Query.ToListAsync();
            return items;
        }

        public async Task<IEnumerable<T>> GetAll(int? top = PagingConstants.DefaultPageSize, int? skip = PagingConstants.NoSkip)
        {
            var items = await Query.OrderBy(a => a.ModifiedDate).Skip(skip == null ? PagingConstants.NoSkip : (int)skip).Take(top == null ? PagingConstants.DefaultPageSize : (int)top).ToListAsync();
            return items;
        }

        public async Task<IEnumerable<T>> GetWhere(Expression<Func<T, bool>> expression, int? top = PagingConstants.DefaultPageSize, int? skip = PagingConstants.NoSkip)
        {
            var items = await Query.Where(expression).OrderBy(a=>a.Id).Skip(skip == null ? PagingConstants.NoSkip : (int)skip).Take(top == null ? PagingConstants.DefaultPageSize : (int)top).ToListAsync();
            return items;
        }
    }
}
