/*
 * Reuses the inherited Postgres settings unchanged under a data-access type name.
 */
using Garvovex.ServiceUtils.Configuration;

namespace GaltaRen.DataAccess
{
    public class DataConfiguration : PostgresConfiguration
    {
    }
}
