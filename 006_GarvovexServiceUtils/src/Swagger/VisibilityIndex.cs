namespace Garvovex.ServiceUtils.Swagger
{
    /// <summary>
    /// Marks API visibility
    /// </summary>
    public enum VisibilityIndex
    {
        /// <summary>
        /// Private is 0, so an unset value means private.
        /// </summary>
        Private,
        Public
    }
}
