/*
 * Writes DateTime values to the platform's API as strings to the second in UTC form, and reads
 * them back with the reader's standard DateTime parsing.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EPiServer.Cms.CmpIntegration.CmpClient
{
    internal sealed class CmpDateTimeConverter : JsonConverter<DateTime>
    {
        private const string CmpDateTimeFormat = "yyyy-MM-ddTHH:mm:ssZ";

        public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => reader.GetDateTime();

        /// <summary>
        /// Local values are converted to UTC first; Utc and Unspecified values are written
        /// unchanged but still get the literal Z suffix. Fractions are cut, not rounded: 09:30:15.8
        /// is written with seconds 15.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options) 
            => writer.WriteStringValue((value.Kind switch
            {
                DateTimeKind.Utc => value,
                DateTimeKind.Local => value.ToUniversalTime(),
                _ => value
            }).ToString(CmpDateTimeFormat, CultureInfo.InvariantCulture));
    }
}
