using System;
using System.Globalization;
using System.Linq.Expressions;

namespace Garvovex.Sense.UserDirectoryConnector
{
    public static class CultureInfoExtensions
    {
        /// <summary>
        /// Returns a localized string
        /// </summary>
        /// <param name="cultureInfo">CultureInfo the text should be localized against.</param>
        /// <param name="localizedText">Expression to a property in UdcLocalizedResource.ResourceManager.</param>
        /// <param name="args">Arguments to include in the localized string.</param>
        public static string Localize(this CultureInfo cultureInfo, Expression<Func<string>> localizedText, params object[] args)
        {
            // Thin entry point so connector code can write culture.Localize(() => Res.Key, arg)
            // instead of calling the static helper.
            return UdcLocalizedResource.GetText(cultureInfo, localizedText, args);
        }
    }
}
