/*
 * One-way converter that shows 是 for true or a non-zero int, and 否 for false, zero, null or any
 * other type; ConvertBack throws, and Instance is a shared copy.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace NordaNex.Views
{
    public class BooleanStringConverter:IValueConverter
    {
        public static readonly BooleanStringConverter Instance=new BooleanStringConverter();
        public object Convert(object value,Type targetType,object parameter,CultureInfo culture)
        {
            if(value is bool b)return b?"是":"否";
            if(value is int i)return i==0?"否":"是";
            return "否";
        }
        public object ConvertBack(object value,Type targetType,object parameter,CultureInfo culture)
            =>throw new NotSupportedException();
    }
}
