namespace GaltaRen.DataAccess
{
    public class PagingConstants
    {
        /// <summary>
        /// Used when no page size is given, so a request without top returns all rows.
        /// </summary>
        public const int DefaultPageSize = 2147483647; // 2^31 minus 1 that is max integer value in postgres

        public const int NoSkip = 0;
    }
}
