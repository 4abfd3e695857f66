/*
 * Enumerations for marking an API's stability and visibility in Swagger extensions.
 */
namespace Garvovex.ServiceUtils.Swagger
{
    public enum StabilityIndex
    {
        Locked,
        Stable,
        Experimental
    }

    public enum VisibilityIndex
    {
        Private,
        Public,
    }
}
