/*
 * Declares an entry point whose Main does nothing when the program runs.
 */
namespace Garvovex.ServiceUtils
{
    public class Program
    {
        public static void Main(string[] args)
        {
        }
    }
}
