/*
 * Converts a bound value to a WPF Visibility: true shows and anything else, non-bool values
 * included, collapses, while any non-null converter parameter swaps the two; converting back
 * leaves the source unchanged.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace qsc.Plaza2
{
	class BooleanToVisibility : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is bool && (bool)value)
				return parameter == null ? Visibility.Visible : Visibility.Collapsed;

			return parameter == null ? Visibility.Collapsed : Visibility.Visible;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return Binding.DoNothing;
		}
	}
}
