using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;

namespace QuikLauncher
{
    /// <summary>
    /// Formatting, text, file and reflection helpers.
    /// </summary>
    public static class Utils
    {
        #region Text

        /// <summary>
        /// A line break.
        /// </summary>
        public const string p = "\r\n";

        /// <summary>
        /// Two line breaks, an empty line between paragraphs.
        /// </summary>
        public const string p2 = "\r\n\r\n";

        public static string Frm(string format, params object[] args)
        {
            return string.Format(format, args);
        }

        /// <summary>
        /// Formats with every argument in quotes.
        /// </summary>
        public static string FrmQt(string format, params object[] args)
        {
            return string.Format(format, args.Select(a => Qt(a == null ? null : a.ToString())).ToArray());
        }

        public static string Qt(this string text)
        {
            return "\"" + text + "\"";
        }

        public static bool IsNullOrEmpty(this string text)
        {
            return string.IsNullOrEmpty(text);
        }

        public static bool IsNullOrWhiteSpace(this string text)
        {
            return string.IsNullOrWhiteSpace(text);
        }

        public static string JoinEx(this IEnumerable<string> values, string separator)
        {
            return string.Join(separator, values);
        }

        /// <summary>
        /// Joins the values; with prefixEach set, every value starts with prefix.
        /// </summary>
        public static string JoinEx(IEnumerable<string> values, string separator, bool prefixEach, string prefix)
        {
            return string.Join(separator, prefixEach ? values.Select(v => prefix + v) : values);
        }

        public static List<string> SplitEx(string text, string separator)
        {
            return text.Split(new[] { separator }, StringSplitOptions.None).ToList();
        }

        /// <summary>
        /// Seconds with milliseconds, as "0.058".
        /// </summary>
        public static string ToStringForStopwatch(TimeSpan time)
        {
            return time.TotalSeconds.ToString("0.000");
        }

        /// <summary>
        /// The date alone when its time is midnight, else the date and time.
        /// </summary>
        public static string ToString_WithoutNullTime(DateTime date, IFormatProvider provider)
        {
            return date.TimeOfDay == TimeSpan.Zero ? date.ToString("d", provider) : date.ToString("g", provider);
        }

        #endregion

        #region Exceptions

        /// <summary>
        /// The message, with the inner exceptions' messages when withInner is set.
        /// </summary>
        public static string MessageEx(this Exception exception, bool withInner)
        {
            var sb = new StringBuilder(exception.Message);
            for (var inner = exception.InnerException; withInner && inner != null; inner = inner.InnerException)
            {
                sb.Append(" ---> ").Append(inner.Message);
            }
            return sb.ToString();
        }

        public static string ToStringEx(this Exception exception)
        {
            return exception == null ? string.Empty : exception.ToString();
        }

        /// <summary>
        /// The object's public properties as "{Name=value, ...}", or "null".
        /// </summary>
        public static string ToStringDebug(object value)
        {
            if (value == null)
                return "null";
            return "{" + value.GetType().GetProperties().Select(pi => pi.Name + "=" + pi.GetValue(value, null)).JoinEx(", ") + "}";
        }

        #endregion

        #region Files

        public static string PathCombine(params string[] paths)
        {
            return Path.Combine(paths);
        }

        public static void File_WriteAllText(string path, string text)
        {
            File.WriteAllText(path, text, Encoding.Default);
        }

        public static void SerializeToFile(object value, string path)
        {
            using (var stream = File.Create(path))
            {
                new BinaryFormatter().Serialize(stream, value);
            }
        }

        public static T DeserializeFromFile<T>(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                return (T)new BinaryFormatter().Deserialize(stream);
            }
        }

        #endregion

        #region Reflection

        /// <summary>
        /// The name of the property in an expression such as () => Name.
        /// </summary>
        public static string GetPropertyName(Expression<Func<object>> expression)
        {
            var body = expression.Body;
            if (body is UnaryExpression)
                body = ((UnaryExpression)body).Operand;
            return ((MemberExpression)body).Member.Name;
        }

        public static DateTime GetBuildDateTime(Assembly assembly)
        {
            return File.GetLastWriteTime(assembly.Location);
        }

        #endregion
    }
}
