namespace Garvovex.ServiceUtils.Swagger
{
    /// <summary>
    /// Marks API stability
    /// </summary>
    public enum StabilityIndex
    {
        /// <summary>
        /// Locked is 0, so it is the value when none is set.
        /// </summary>
        Locked,
        Stable,
        Experimental
    }
}
