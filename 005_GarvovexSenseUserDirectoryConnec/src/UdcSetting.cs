using System;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace Garvovex.Sense.UserDirectoryConnector
{
    /// <summary>
    /// Holds a setting and description for a UDC
    /// </summary>
    public class UdcSetting
    {
        /// <summary>
        /// The default culture of category and name, used as fallback.
        /// </summary>
        internal static readonly CultureInfo _defaultCulture = CultureInfo.GetCultureInfo("en-US");

        /// <summary>
        /// Function to provide localized Category name
        /// </summary>
        private readonly Func<CultureInfo, string> _localizeCategory;
        /// <summary>
        /// Function to provide localized Setting name
        /// </summary>
        private readonly Func<CultureInfo, string> _localizeName;
        /// <summary>
        /// Internal value property accessor
        /// </summary>
        private string _value;

        /// <summary>
        /// Unique name
        /// </summary>
        public string IdName { get; }

        /// <summary>
        /// Default Category
        /// </summary>
        public string DefaultCategory => GetLocalizedCategory(_defaultCulture);

        /// <summary>
        /// Data type
        /// </summary>
        public SettingType Type { get; }

        /// <summary>
        /// Should content be obfuscated (like passwords) and not return real data
        /// </summary>
        public bool Secret { get; }

        /// <summary>
        /// Setting value property with type checking based on <see cref="Type" />.
        /// </summary>
        public string Value
        {
            // Setting a value is validated against Type; the getter returns exactly what was
            // stored.
            get => _value;
            set
            {
                switch (Type)
                {
                    case SettingType.Int:
                        // Null, empty or whitespace is accepted for Int, so an int setting may be
                        // left blank; "12" passes, "1.5" throws.
                        if (!string.IsNullOrWhiteSpace(value) && !int.TryParse(value, out var _))
                        {
                            throw new ArgumentException("Value " + value + " not a proper int for setting <" + IdName + ">");
                        }

                        break;

                    case SettingType.Bool:
                        // Bool has no blank exemption: null or "" throws, and only "true"/"false"
                        // in any casing pass.
                        if (!bool.TryParse(value, out var _))
                        {
                            throw new ArgumentException("Value " + value + " not a proper bool setting for <" + IdName + ">");
                        }

                        break;
                }

                // Reached only after validation, so a rejected value leaves the previous value in
                // place.
                _value = value;
            }
        }

        /// <summary>
        /// Current culture name for this setting
        /// </summary>
        public string LocalizedName => GetLocalizedName(Thread.CurrentThread.CurrentUICulture);

        /// <summary>
        /// Current culture categoryname for this setting
        /// </summary>
        public string LocalizedCategory => GetLocalizedCategory(Thread.CurrentThread.CurrentUICulture);

        /// <summary>
        /// Optional field
        /// </summary>
        public bool IsOptional { get; }

        /// <summary>
        /// Implicit converter of setting to string (value)
        /// </summary>
        /// <param name="setting">Setting.</param>
        public static implicit operator string(UdcSetting setting) => setting.Value;

        /// <summary>
        /// Override to string conversion to get a readable representation
        /// </summary>
        public override string ToString() => this;

        /// <summary>
        /// Get localized setting name from udc
        /// </summary>        
        public string GetLocalizedName(CultureInfo cultureInfo)
        {
            // Null delegates are not checked, so this throws if the constructor received a null
            // function.
            return _localizeName(cultureInfo);
        }

        /// <summary>
        /// Get localized category name from udc
        /// </summary>        
        public string GetLocalizedCategory(CultureInfo cultureInfo)
        {
            return _localizeCategory(cultureInfo);
        }

        /// <summary>
        /// Construct a config
        /// </summary>
        public UdcSetting(string idName, Func<CultureInfo, string> localizeCategory, Func<CultureInfo, string> localizeName, bool secret, SettingType type, string defaultValue, bool isOptional = true)
        {
            // Delegates are assigned before Value, and Value's validation may throw in the
            // constructor on a bad default.
            _localizeCategory = localizeCategory;
            _localizeName = localizeName;
            IdName = idName;
            Type = type;
            Secret = secret;
            // Goes through the validating setter, so a Bool setting with a null default cannot be
            // constructed.
            Value = defaultValue;
            IsOptional = isOptional;
        }

        /// <summary>
        /// Construct a non-localized config
        /// </summary>
        public UdcSetting(string category, string name, bool secret, SettingType type, string defaultValue, bool isOptional = true)
            : this(name, _ => category, _ => name, secret, type, defaultValue, isOptional) { }
    }
}
