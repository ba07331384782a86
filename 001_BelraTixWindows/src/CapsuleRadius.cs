using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace BelraTix.Windows
{
    /// <summary>Rounds a border into a capsule: the corner radius is half the border height, or zero when there is no height.</summary>
    public sealed class CapsuleRadius : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null, NaN, zero and negative heights all give a flat corner; a 24-high border gets
            // radius 12.
            var height = value is double d && d > 0 ? d : 0;
            return new CornerRadius(height / 2);
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
    }
}
