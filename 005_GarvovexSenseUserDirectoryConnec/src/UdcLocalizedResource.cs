using System;
using System.Linq;
using System.Text;
using System.Resources;
using System.Linq.Expressions;
using System.Globalization;
using System.Reflection;

namespace Garvovex.Sense.UserDirectoryConnector
{
    public class UdcLocalizedResource
    {
        /// <summary>
        /// Keeps the expression, not the resolved text, so the same message can be rendered later
        /// in any culture.
        /// </summary>
        public UdcLocalizedResource(Expression<Func<string>> localizedText, params object[] args)
        {
            LocalizedText = localizedText;
            Args = args;
        }

        /// <summary>
        /// ResourceManager in use by the consumer (loaded from EXE or Garvovex.Sense.UserDirectoryLoader.exe)
        /// </summary>
        public static ResourceManager ResourceManager { get; set; }

        /// <summary>
        /// Lambda expression (<code>() => LocalizedResource.TranslationName</code>) referring to any property in UdcLocalizedResource.ResourceManager.
        /// </summary>
        public Expression<Func<string>> LocalizedText { get; }

        /// <summary>
        /// The list of arguments to the localized string. ({0}, {1})
        /// </summary>
        public object[] Args { get; }

        /// <summary>
        /// True if a localized text exist for the key defined using LocalizedText.
        /// </summary>
        public bool IsLocalizable => GetLocalizedText(CultureInfo.InvariantCulture, LocalizedText) != null;

        /// <summary>
        /// Returns a localized string.
        /// </summary>
        /// <param name="cultureInfo">CultureInfo the text should be localized against.</param>
        public string GetText(CultureInfo cultureInfo)
        {
            return GetText(cultureInfo, LocalizedText, Args);
        }

        /// <summary>
        /// Returns a localized string.
        /// </summary>
        /// <param name="cultureInfo">CultureInfo the text should be localized against.</param>
        /// <param name="localizedText">Expression to a property in UdcLocalizedResource.ResourceManager.</param>
        /// <param name="args">Arguments to include in the localized string.</param>
        public static string GetText(CultureInfo cultureInfo, Expression<Func<string>> localizedText, params object[] args)
        {
            if (localizedText == null) return string.Empty;

            // Falls back to evaluating the lambda itself, so a key missing from the resource file
            // still yields the property's own value.
            var localizedValue = GetLocalizedText(cultureInfo, localizedText) ?? localizedText.Compile().Invoke();

            if (localizedValue == null) return string.Empty;

            // Without args the text is returned unformatted, so literal braces in it never trip
            // string.Format.
            return args == null || !args.Any() ? localizedValue : string.Format(cultureInfo, localizedValue, args);
        }

        /// <summary>
        /// Retrieve localized text (or null).
        /// </summary>
        private static string GetLocalizedText(CultureInfo cultureInfo, Expression<Func<string>> localizedText)
        {
            // Only a plain property access such as () => Res.Key gives a key; any other lambda
            // shape ends as null.
            var body = localizedText?.Body as MemberExpression;
            var property = body?.Member as PropertyInfo;
            var key = property?.Name;

            // A null ResourceManager means no lookup at all, so IsLocalizable is false and GetText
            // uses the lambda's value.
            if (cultureInfo == null || key == null || ResourceManager == null) return null;

            return ResourceManager.GetString(key, cultureInfo);
        }
    }
}
