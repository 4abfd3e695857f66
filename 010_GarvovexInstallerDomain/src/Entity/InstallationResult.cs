/*
 * Outcome of an install, uninstall or unpack call, carrying a success flag, an error message and a
 * warning flag.
 */
namespace Garvovex.Installer.Domain.Entity
{
    public class InstallationResult
    {
        public bool Success { get; set; }

        public string ErrorMessage { get; set; }

        public bool Warning { get; set; }

        /// <summary>
        /// Equality compares only Success and ErrorMessage, so two results that differ only in
        /// Warning count as equal.
        /// </summary>
        public override bool Equals(object o)
        {
            if (o == null || GetType() != o.GetType())
                return false;

            var p = (InstallationResult)o;
            return Success == p.Success && ErrorMessage == p.ErrorMessage;
        }
    }
}
