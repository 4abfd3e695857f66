/*
 * Turns configuration sections into settings objects. Create always returns a new instance filled
 * from whatever keys exist. CreateOrDefault falls back to the given default, which is null unless
 * supplied.
 */
using Microsoft.Extensions.Configuration;

namespace Garvovex.ServiceUtils.Configuration
{
    public static class ConfigurationSectionExtensions
    {
        public static T Create<T>(this IConfigurationSection section)
            where T : class, new()
        {
            T instance = new T();

            section.Bind(instance);

            return instance;
        }

        public static T CreateOrDefault<T>(this IConfigurationSection section, T defaultValue = null)
            where T : class, new()
        {
            // Get<T> yields null for a missing or empty section, which is when the default
            // applies.
            return section.Get<T>()
                   ?? defaultValue;
        }

        public static T CreateOrDefault<T>(this IConfiguration config, string section, T defaultValue = null)
            where T : class, new()
        {
            return config.GetSection(section).CreateOrDefault(defaultValue);
        }
    }
}
