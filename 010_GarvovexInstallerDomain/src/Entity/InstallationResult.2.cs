namespace Garvovex.Installer.Domain.Entity
{
    public class InstallationResult
    {
        /// <summary>
        ///     If the action was successful
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        ///     What was the error message
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        ///     Warning messages are not critical and instalation could be continued.
        /// </summary>
        public bool Warning { get; set; }

        public override bool Equals(object o)
        {
            if (o == null || GetType() != o.GetType()) return false;

            var toCompare = (InstallationResult)o;

            // Warning is left out of the comparison, so a warning result equals a plain failure
            // with the same message.
            return Success == toCompare.Success && ErrorMessage == toCompare.ErrorMessage;
        }
    }
}
