/*
 * Turns an injected factory into units of work, so each caller gets its own session scope on
 * demand.
 */
using System;
using Marten;
using GaltaRen.Model;

namespace GaltaRen.DataAccess
{
    public interface ISessionProvider
    {
        IUnitOfWork CreateUnitOfWork();
    }

    public class SessionProvider : ISessionProvider
    {
        private readonly Func<IUnitOfWork> _activator;

        public SessionProvider(Func<IUnitOfWork> activator)
        {
            _activator = activator;
        }
        public IUnitOfWork CreateUnitOfWork()
        {
            // A null factory yields a null unit of work rather than an exception.
            return _activator?.Invoke();
        }
    }
}
