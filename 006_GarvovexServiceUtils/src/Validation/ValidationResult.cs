namespace Garvovex.ServiceUtils.Validation
{
    /// <summary>
    /// Immutable outcome of a validation. Success sets Succeeded, while Failed keeps Succeeded
    /// false and stores the message.
    /// </summary>
    public class ValidationResult
    {
        public bool Succeeded { get; private set; }

        public string Failure { get; private set; }

        public static ValidationResult Success()
        {
            return new ValidationResult
            { Succeeded = true };
        }

        /// <summary>
        /// Failed(null) is still a failure, just one with no message.
        /// </summary>
        public static ValidationResult Failed(string failure)
        {
            return new ValidationResult
            { Failure = failure };
        }

        public override string ToString()
        {
            // A failure without a message prints as an empty string.
            return Succeeded ? "Success" : Failure ?? "";
        }
    }
}
