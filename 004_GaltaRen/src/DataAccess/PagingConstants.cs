/*
 * Default paging values for repository reads, meaning no limit and no offset.
 */
namespace GaltaRen.DataAccess
{
    public class PagingConstants
    {
        public const int DefaultPageSize = int.MaxValue;
        public const int NoSkip = 0;
    }
}
