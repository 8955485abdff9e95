/*
 * Declares a WPF control with two registered dependency properties: Value, which takes any object
 * and defaults to null, and IsEditing, a bool that defaults to false. The code only registers them
 * and defines no CLR wrapper properties.
 */
using System.Windows;
using System.Windows.Controls;

namespace MinoNia
{
    public class EditBox : Control
    {
        public EditBox()
        {
        }

        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(object), typeof(EditBox), new FrameworkPropertyMetadata());

        public static DependencyProperty IsEditingProperty =
            DependencyProperty.Register("IsEditing", typeof(bool), typeof(EditBox),
                new FrameworkPropertyMetadata(false));
    }
}
