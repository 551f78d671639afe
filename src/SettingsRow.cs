/*
 * Declares a content control with a title, a description and a last-row flag as dependency
 * properties. They are registered without metadata, so they start as null, null and false. Its
 * look comes from a default style keyed by its own type.
 */
using System.Windows;
using System.Windows.Controls;

namespace EasyVideoCompressor
{
    public class SettingsRow : ContentControl
    {
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(nameof(Title), typeof(string), typeof(SettingsRow));

        public static readonly DependencyProperty DescriptionProperty =
            DependencyProperty.Register(nameof(Description), typeof(string), typeof(SettingsRow));

        public static readonly DependencyProperty IsLastProperty =
            DependencyProperty.Register(nameof(IsLast), typeof(bool), typeof(SettingsRow));

        static SettingsRow()
        {
            // Overriding the default style key makes WPF look up a theme style keyed by
            // SettingsRow instead of using ContentControl's style.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SettingsRow),
                new FrameworkPropertyMetadata(typeof(SettingsRow)));
        }

        public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
        public string Description { get => (string)GetValue(DescriptionProperty); set => SetValue(DescriptionProperty, value); }
        public bool IsLast { get => (bool)GetValue(IsLastProperty); set => SetValue(IsLastProperty, value); }
    }
}
