/*
 * Wraps a DirectoryEntry so callers reach its native object, properties, path and children through
 * overridable members, and disposes the entry at most once.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;

namespace Repository.UserDirectoryConnectors.LDAP.Wrappers
{
	public class LDAPNode : IDisposable
	{
		private readonly DirectoryEntry _entry;
		private bool _disposed;

		public LDAPNode(DirectoryEntry entry)
		{
			_entry = entry;
		}

		public virtual object NativeObject => _entry.NativeObject;

		internal DirectoryEntry Entry => _entry;

		public virtual PropertyCollection Properties => _entry.Properties;

		public virtual string Path => _entry.Path;


		/// <summary>
		/// Each read enumerates the directory again and returns a new list of new wrappers.
		/// </summary>
		public virtual List<LDAPNode> Children => _entry.Children.Cast<DirectoryEntry>().Select(child => new LDAPNode(child)).ToList();

		public virtual bool HasChildren()
		{
			try
			{
				return _entry.Children.GetEnumerator().MoveNext();

			}
			catch (Exception)
			{
				// Any failure while probing for a first child is reported as having no children.
				return false;
			}
		}

		public void Dispose()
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

				if (disposing && _entry != null)
				{
					_entry.Dispose();
				}
				
				_disposed = true;
			}
			catch
			{
				// This exception replaces any error from disposing the entry, and _disposed then
				// stays false.
				throw new ObjectDisposedException("Error disposing DirectoryEntry.");
			}
		}
	}
}
