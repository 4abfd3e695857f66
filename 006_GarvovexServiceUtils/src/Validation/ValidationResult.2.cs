/*
 * Outcome of a validation check whose properties can only be set inside the class. Success sets
 * Succeeded to true; Failed leaves it false and stores the reason.
 */
namespace Garvovex.ServiceUtils.Validation
{
    public class ValidationResult
    {
        public bool Succeeded { get; private set; }
        
        public string Failure { get; private set; }
        
        public static ValidationResult Success()
        {
            return new ValidationResult
            {
                Succeeded = true
            };
        }

        public static ValidationResult Failed(string failure)
        {
            return new ValidationResult()
            {
                Failure = failure
            };
        }

        public override string ToString()
        {
            // A failure with null text prints as the empty string.
            return Succeeded ? "Success" : Failure ?? "";
        }
    }
}
