/*
 * Defines a WPF button whose template holds an inner Button named PART_InnerButton that does the
 * actual interaction. The outer control hands its keyboard focus to that inner button and raises
 * its own click when the inner one is clicked. It also swallows left presses that land on it
 * outside the inner button. The other dependency properties hold caption text, icon image,
 * brushes, a focus flag and spacing for the template to bind to. OnApplyTemplate has to run before
 * any of this forwarding works, because it is what finds the inner button; without that part the
 * forwarding steps do nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Garvovex.Installer.UI.Logic
{
    public class GarvovexViewButton : Button
    {
        /// <summary>
        /// Set in OnApplyTemplate; stays null while no applied template contains a Button named
        /// PART_InnerButton.
        /// </summary>
        private Button _innerButton;

        public static readonly DependencyProperty LargeContentProperty = DependencyProperty.Register("LargeContent", typeof(string), typeof(GarvovexViewButton), new PropertyMetadata(null));
        public string LargeContent
        {
            get { return (string)GetValue(LargeContentProperty); }
            set { SetValue(LargeContentProperty, value); }
        }

        public static readonly DependencyProperty IsDefaultElementProperty = DependencyProperty.Register("IsDefaultElement", typeof(bool), typeof(GarvovexViewButton), new PropertyMetadata(false));
        public bool IsDefaultElement
        {
            get { return (bool)GetValue(IsDefaultElementProperty); }
            set { SetValue(IsDefaultElementProperty, value); }
        }

        public static readonly DependencyProperty IconTextProperty = DependencyProperty.Register("IconText", typeof(string), typeof(GarvovexViewButton), new PropertyMetadata(null));
        public string IconText
        {
            get { return (string)GetValue(IconTextProperty); }
            set { SetValue(IconTextProperty, value); }
        }

        public static readonly DependencyProperty IconText2Property = DependencyProperty.Register("IconText2", typeof(string), typeof(GarvovexViewButton), new PropertyMetadata(null));
        public string IconText2
        {
            get { return (string)GetValue(IconText2Property); }
            set { SetValue(IconText2Property, value); }
        }

        public static readonly DependencyProperty IconProperty = DependencyProperty.Register("Icon", typeof(ImageSource), typeof(GarvovexViewButton), new PropertyMetadata(null));
        public ImageSource Icon
        {
            get { return (ImageSource)GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }

        public static readonly DependencyProperty IconBackgroundProperty = DependencyProperty.Register("IconBackground", typeof(SolidColorBrush), typeof(GarvovexViewButton), new PropertyMetadata(null));
        public SolidColorBrush IconBackground
        {
            get { return (SolidColorBrush)GetValue(IconBackgroundProperty); }
            set { SetValue(IconBackgroundProperty, value); }
        }

        public static readonly DependencyProperty IconBrushProperty = DependencyProperty.Register("IconBrush", typeof(SolidColorBrush), typeof(GarvovexViewButton), new PropertyMetadata(null));
        public SolidColorBrush IconBrush
        {
            get { return (SolidColorBrush)GetValue(IconBrushProperty); }
            set { SetValue(IconBrushProperty, value); }
        }

        public static readonly DependencyProperty CurrentIconBrushProperty = DependencyProperty.Register("CurrentIconBrush", typeof(SolidColorBrush), typeof(GarvovexViewButton), new PropertyMetadata(null));
        public SolidColorBrush CurrentIconBrush
        {
            get { return (SolidColorBrush)GetValue(IconBrushProperty); }
            set { SetValue(IconBrushProperty, value); }
        }

        public static readonly DependencyProperty HoverBrushProperty = DependencyProperty.Register("HoverBrush", typeof(SolidColorBrush), typeof(GarvovexViewButton), new PropertyMetadata(null));
        public SolidColorBrush HoverBrush
        {
            get { return (SolidColorBrush)GetValue(HoverBrushProperty); }
            set { SetValue(HoverBrushProperty, value); }
        }

        /// <summary>
        /// This is the only property here with a change callback, so binding it to true is how a
        /// view model moves focus onto the control.
        /// </summary>
        public static readonly DependencyProperty HasFocusProperty = DependencyProperty.Register("HasFocus", typeof(bool), typeof(GarvovexViewButton), new PropertyMetadata(false, OnHasFocusPropertyChanged));
        public bool HasFocus
        {
            get { return (bool)GetValue(HasFocusProperty); }
            set { SetValue(HasFocusProperty, value); }
        }

        public static readonly DependencyProperty FriendHasFocusProperty = DependencyProperty.Register("FriendHasFocus", typeof(bool), typeof(GarvovexViewButton), new PropertyMetadata(false));
        public bool FriendHasFocus
        {
            get { return (bool)GetValue(FriendHasFocusProperty); }
            set { SetValue(FriendHasFocusProperty, value); }
        }

        public static readonly DependencyProperty EmptySpaceLeftOfIconProperty = DependencyProperty.Register("EmptySpaceLeftOfIcon", typeof(int), typeof(GarvovexViewButton), new PropertyMetadata(0));
        public int EmptySpaceLeftOfIcon
        {
            get { return (int)GetValue(EmptySpaceLeftOfIconProperty); }
            set { SetValue(EmptySpaceLeftOfIconProperty, value); }
        }

        /// <summary>
        /// Static callback required by the dependency-property system; it passes the new value to
        /// the instance method, which subclasses can override. WPF calls it only when the value
        /// actually changes, so setting true twice focuses once; to focus again the value must go
        /// back to false first.
        /// </summary>
        private static void OnHasFocusPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var button = d as GarvovexViewButton;
            if (button != null)
            {
                button.OnHasFocusPropertyChanged((bool)e.NewValue);
            }
        }

        /// <summary>
        /// Only true acts: it requests keyboard focus, which OnGotFocus then hands on to the inner
        /// button. False does not take focus away.
        /// </summary>
        protected virtual void OnHasFocusPropertyChanged(bool newValue)
        {
            if (newValue)
            {
                Focus();
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // FindName gives null when the template has no element of that name, and the cast
            // gives null when that element is not a Button; in both cases no click is wired.
            _innerButton = Template.FindName("PART_InnerButton", this) as Button;
            // Calling OnClick makes the outer button raise its own Click and run its Command, so
            // code using this control handles clicks on it and not on the template part.
            if (_innerButton != null)
                _innerButton.Click += (s, e) => { OnClick(); };
        }

        /// <summary>
        /// Focus is passed straight on so keys such as Space or Enter act on the inner button.
        /// </summary>
        protected override void OnGotFocus(RoutedEventArgs e)
        {
            if (_innerButton != null)
                _innerButton.Focus();
        }

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // A left press outside the inner button is marked handled before the base runs, so
            // that press goes no further and only presses on the inner button can lead to a click.
            if ((_innerButton != null) && (!_innerButton.IsMouseOver))
                e.Handled = true;

            base.OnPreviewMouseLeftButtonDown(e);
        }
    }
}
