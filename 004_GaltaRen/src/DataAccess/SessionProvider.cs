using System;

namespace GaltaRen.DataAccess
{
    /// <summary>
    /// Provides a UnitOfWork instance from the <see cref="CompositionRoot.Services">CompositionRoot.Services</see>
    /// </summary>
    public class SessionProvider : ISessionProvider
    {
        /// <summary>
        /// Factory called on every request; each call may return a new unit of work that the caller
        /// must dispose.
        /// </summary>
        private readonly Func<IUnitOfWork> _activator;

        /// <summary>
        /// Initializes a SessionProvider
        /// </summary>
        /// <param name="activator">A function that returns a managed UnitOfWork instance from a CompositionRoot</param>
        public SessionProvider(
            Func<IUnitOfWork> activator)
        {
            _activator = activator;
        }

        /// <summary>
        /// Creates a UnitOfWork from the given CompositionRoot
        /// </summary>
        /// <returns>Returns an IUnitOfWork instance, or null when the activator function is null</returns>
        public IUnitOfWork CreateUnitOfWork()
        {
            return _activator?.Invoke();
        }
    }
}
