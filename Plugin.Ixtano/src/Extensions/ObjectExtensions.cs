/*
 * Serialization and lenient number helpers for any object: JSON and XML text output, and
 * conversion to unsigned long or int that returns 0 instead of throwing.
 */
namespace Plugin.Ixtano.App.Extensions
{
    using Newtonsoft.Json;
    using Serilog;
    using System;
    using System.IO;
    using System.Xml;
    using System.Xml.Serialization;

    public static class ObjectExtensions
    {
        public static string ToJson(this object source, Newtonsoft.Json.Formatting formatting = Newtonsoft.Json.Formatting.Indented)
        {
            // Null properties are written and reference loops are skipped rather than throwing. A
            // null source gives an empty string, not the text null.
            var settings = new JsonSerializerSettings()
            {
                Formatting = formatting,
                NullValueHandling = NullValueHandling.Include,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                PreserveReferencesHandling = PreserveReferencesHandling.None,
                ObjectCreationHandling = ObjectCreationHandling.Replace
            };

            return source != null
                ? JsonConvert.SerializeObject(source, settings)
                : string.Empty;
        }

        /// <summary>
        /// Uses a serializer built for the static type T. The text comes from a StringWriter, so
        /// the XML declaration names UTF-16.
        /// </summary>
        public static string ToXml<T>(this T source)
            where T : class
        {
            var serializer = new XmlSerializer(typeof(T));

            using var writer = new StringWriter();
            serializer.Serialize(writer, source);

            return writer.ToString();
        }

        /// <summary>
        /// Попытка парсить объект в ULong
        /// </summary>
        /// <param name="src">Объект</param>
        public static ulong TryToUlongParse(this object src)
        {
            try
            {
                // Null gives 0. A value Convert rejects, such as "-5" or "abc", is logged and also
                // gives 0, so a 0 result cannot be told apart from a real zero.
                return src != null ? Convert.ToUInt64(src) : 0;
            }
            catch
            {
                Log.Error("Не удалось преобразовать {Value} в {Type}", src, nameof(UInt64));
                return 0;
            }
        }

        public static int TryToIntParse(this object src)
        {
            try
            {
                if (src == null) return 0;
                // Parses a signed int from the value's text, so "-3" gives -3 and a decimal with a
                // zero fraction such as "1200000.00" gives 1200000. A failed parse leaves result
                // at 0 without throwing, so "12x" gives 0; the catch only sees exceptions from
                // ToString.
                _ = int.TryParse(src.ToString(), System.Globalization.NumberStyles.Number, null, out var result);
                return result;
            }
            catch
            {
                Log.Error("Не удалось преобразовать {Value} в {Type}", src, nameof(Int32));
                return 0;
            }
        }
    }
}
