using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;

namespace Repository.UserDirectoryConnectors.LDAP.Wrappers
{
	/// <summary>
	/// Owns the DirectorySearcher it wraps, and disposes it when the searcher itself is disposed.
	/// </summary>
	public class LDAPSearcher : IDisposable
	{
		private readonly DirectorySearcher _searcher;
		private bool _disposed;

		public LDAPSearcher(DirectorySearcher searcher)
		{
			_searcher = searcher;
		}

		/// <summary>
		/// A value above zero turns on paged searching, so the results are not capped at the
		/// server's size limit.
		/// </summary>
		public virtual int PageSize
		{
			get => _searcher.PageSize;
			set => _searcher.PageSize=value;
		}

		/// <summary>
		/// Defines the client-side timeout for the search.
		/// This is specified as <code>System.TimeSpan</code> object.
		/// A negative value indicates an infinite time-out period.
		/// </summary>
		public virtual TimeSpan ClientTimeout
		{
			get => _searcher.ClientTimeout;
			set => _searcher.ClientTimeout=value;
		}

		/// <summary>
		/// Executes the search.
		/// Retrieves a collection of all entries within the System.DirectoryServices.DirectorySearcher.SearchRoot
		/// that match the search filter and search scope specified in the Filter
		/// and SearchScope properties of the DirectorySearcher.
		/// </summary>
		/// <returns>A list of the entries found by the search, wrapped as LDAPResult.</returns>
		public virtual IEnumerable<LDAPResult> FindAll()
		{
			// return list so that SearchResultCollection Dispose() can be called without effecting result. 
			var resultList = new List<LDAPResult>();
			using (var results = _searcher.FindAll())
			{
                // The results are copied into the list before the collection is disposed at the
                // end of the using block. This keeps the returned entries readable afterwards.
                resultList.AddRange(results.Cast<SearchResult>().Select(searchResult => new LDAPResult(searchResult)));
			}
			return resultList;
        }

		public virtual void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool disposing)
		{
			try
			{
				if (_disposed)
				{
					return;
				}

				if (disposing && _searcher != null)
				{
					_searcher.Dispose();
				}

				_disposed = true;
			}
			catch
			{
				// As in LDAPNode, a failure during disposal replaces the original exception with
				// ObjectDisposedException.
				throw new ObjectDisposedException("Error disposing DirectorySearcher.");
			}
		}
	}
}
