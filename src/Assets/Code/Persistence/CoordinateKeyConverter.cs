using System;
using System.ComponentModel;
using System.Globalization;

namespace Assets.Code.Persistence
{
    /// <summary>
    /// Reads a Coordinate written as a dictionary key ("(x, y, z)", its ToString) back into a Coordinate, so a saved
    /// Dictionary&lt;Coordinate, ...&gt; (a designation's actions) loads; Coordinate values stay JSON objects ([JsonObject]).
    /// </summary>
    public class CoordinateKeyConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            var parts = ((string)value).Trim('(', ')').Split(',');
            return new Coordinate(int.Parse(parts[0], CultureInfo.InvariantCulture), int.Parse(parts[1], CultureInfo.InvariantCulture), int.Parse(parts[2], CultureInfo.InvariantCulture));
        }
    }
}
