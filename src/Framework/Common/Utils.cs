using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace GALREVAN.Framework.Common
{
    public static class StringExtensions
    {
        /// <summary>
        /// Drops the diacritic marks, and turns đ/Đ into d/D, so "Nguyễn" becomes "Nguyen".
        /// </summary>
        public static string RemoveVietnameseSign(this string text)
        {
            var builder = new StringBuilder();
            foreach (var c in text.Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                {
                    builder.Append(c);
                }
            }

            return builder.ToString().Normalize(NormalizationForm.FormC).Replace('đ', 'd').Replace('Đ', 'D');
        }
    }

    public static class Utils
    {
        /// <summary>
        /// URL slug of a text: marks removed, each run of other characters than letters and digits
        /// turned into one "-". Case is kept; null gives "".
        /// </summary>
        public static string ConvertToUrl(string? text)
        {
            if (text == null) return "";
            return Regex.Replace(text.RemoveVietnameseSign(), "[^A-Za-z0-9]+", "-").Trim('-');
        }
    }

    public static class QueryUtils
    {
        /// <summary>
        /// Normalises a sort such as " -name, +code" to "-Name,+Code": items trimmed, empty ones
        /// dropped, the sign kept and the field's first letter upper-cased.
        /// </summary>
        public static string FormatSortInput(string? sort)
        {
            if (string.IsNullOrWhiteSpace(sort)) return "";
            var items = sort.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).Select(x =>
            {
                var sign = x[0] == '+' || x[0] == '-' ? x.Substring(0, 1) : "";
                var field = x.Substring(sign.Length).Trim();
                return field.Length == 0 ? sign : sign + char.ToUpperInvariant(field[0]) + field.Substring(1);
            });
            return string.Join(",", items);
        }
    }
}
