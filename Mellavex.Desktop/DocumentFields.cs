/*
 * Removes a trailing "Cumhuriyet Başsavcılığı" from the city entry of a ']'-separated value list
 * when the office entry names that office; in every other case the values come back unchanged.
 */
using System;
using System.Globalization;

namespace Mellavex.Desktop
{
    public static class DocumentFields
    {
        public static string NormalizeValues(string markers, string values)
        {
            if (markers == null || values == null) return values;
            var marker = markers.Split(']');
            var value = values.Split(']');
            // Markers and values pair up by position, so lists of unequal length are left alone.
            if (marker.Length != value.Length) return values;
            var city = Array.IndexOf(marker, "XXDosyaSehirXX");
            var office = Array.IndexOf(marker, "XXSavcilikYadaMahkemeXX");
            if (city < 0 || office < 0) return values;
            var turkish = CultureInfo.GetCultureInfo("tr-TR").CompareInfo;
            var cityValue = value[city].Trim();
            // Both checks use Turkish case rules, so "İzmir Cumhuriyet Başsavcılığı" becomes
            // "İzmir" once TrimEnd drops the space left before the phrase.
            if (turkish.IndexOf(value[office], "Cumhuriyet Başsavcılığı", CompareOptions.IgnoreCase) >= 0 &&
                turkish.IsSuffix(cityValue, " Cumhuriyet Başsavcılığı", CompareOptions.IgnoreCase))
                value[city] = cityValue.Substring(0, cityValue.Length - "Cumhuriyet Başsavcılığı".Length).TrimEnd();
            return string.Join("]", value);
        }
    }
}
