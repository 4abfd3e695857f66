/*
 * Postgres connection settings type that adds nothing to its base.
 */
using Garvovex.ServiceUtils.Configuration;

namespace GaltaRen.DataAccess
{
    public class DataConfiguration : PostgresConfiguration
    {
    }
}
