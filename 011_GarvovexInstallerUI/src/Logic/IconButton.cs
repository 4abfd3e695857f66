/*
 * Defines a Button with two extra dependency properties, a style and a margin for its icon, for
 * its template to bind to; it adds no behaviour of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace Garvovex.Installer.UI.Logic
{
    public class IconButton : Button
    {
        public static readonly DependencyProperty IconStyleProperty =
            DependencyProperty.Register("IconStyle", typeof(Style), typeof(IconButton), new UIPropertyMetadata(null));

        public Style IconStyle
        {
            get { return (Style)GetValue(IconStyleProperty); }
            set { SetValue(IconStyleProperty, value); }
        }

        /// <summary>
        /// The margin is stored as a string, default null, and nothing here parses it, so any
        /// conversion to a thickness happens where it is bound.
        /// </summary>
        public static readonly DependencyProperty IconMarginProperty =
            DependencyProperty.Register("IconMargin", typeof(string), typeof(IconButton), new UIPropertyMetadata(null));

        public string IconMargin
        {
            get { return (string)GetValue(IconMarginProperty); }
            set { SetValue(IconMarginProperty, value); }
        }
    }
}
