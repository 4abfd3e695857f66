/*
 * String-keyed cache contract for storing values and retrieving them by key.
 */
namespace GaltaRen
{
    public interface ISimpleMemoryCache
    {
        void CreateEntry<T>(string key, T value);
        bool TryGetValue<T>(string key, out T value);
    }
}
