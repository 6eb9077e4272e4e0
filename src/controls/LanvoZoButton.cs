/*
 * Adds three yes/no dependency properties to the standard WPF button, each false by default so
 * styles and bindings can set them. Their metadata makes any change redraw the button and
 * re-measure its parent.
 */
using System.Windows;
using System.Windows.Controls;

namespace lanvozo.controls
{
    class LanvoZoButton : Button
    {
        /// <summary>
        /// The name comes from nameof, so it always matches the wrapper property that XAML and
        /// bindings look up.
        /// </summary>
        public static DependencyProperty AsAdminProperty = DependencyProperty.Register(nameof(AsAdmin), typeof(bool), typeof(LanvoZoButton), new FrameworkPropertyMetadata(false,
             FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsRender));

        public static DependencyProperty IsSmallProperty = DependencyProperty.Register(nameof(IsSmall), typeof(bool), typeof(LanvoZoButton), new FrameworkPropertyMetadata(false,
             FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsRender));

        public static DependencyProperty IsOutlineProperty = DependencyProperty.Register(nameof(IsOutline), typeof(bool), typeof(LanvoZoButton),new FrameworkPropertyMetadata(false,
              FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// These wrappers only forward to GetValue and SetValue. Bindings and styles call SetValue
        /// directly, so logic added here would not run for them.
        /// </summary>
        public bool AsAdmin
        {
            // The cast cannot fail, because the property was registered as bool with default
            // false.
            get { return (bool)GetValue(AsAdminProperty); }
            set { SetValue(AsAdminProperty, value); }
        }
        public bool IsSmall
        {
            get { return (bool)GetValue(IsSmallProperty); }
            set { SetValue(IsSmallProperty, value); }
        }
        public bool IsOutline
        {
            get { return (bool)GetValue(IsOutlineProperty); }
            set { SetValue(IsOutlineProperty, value); }
        }
    }
}
