/*
 * Serializes a Serilog event as a single-line JSON object holding the UTC timestamp, the rendered
 * message, an "r" array for formatted tokens, the level as a number and as a name, any exception
 * text, and then every event property under a lowercased name. FormatEvent holds all the logic and
 * is static, so PrettyJsonFormatter can reuse it with its own value formatter. Format only adds
 * the trailing newline, which gives one event per line.
 */
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Json;
using Serilog.Parsing;
using System;
using System.IO;
using System.Linq;

namespace Garvovex.ServiceUtils.Logging
{
    public class JsonFormatter : ITextFormatter
    {
        /// <summary>
        /// Indexed by the numeric LogEventLevel, from Verbose (0) to Fatal (5), so its order must
        /// match that enum.
        /// </summary>
        private static readonly string[] LevelMap = { "VERB", "DEBUG", "INFO", "WARN", "ERROR", "FATAL" };

        private readonly JsonValueFormatter _valueFormatter;

        public JsonFormatter(JsonValueFormatter valueFormatter = null)
        {
            // Without a caller-supplied formatter, structured values carry their type name under a
            // "$type" key.
            _valueFormatter = valueFormatter ?? new JsonValueFormatter(typeTagName: "$type");
        }

        public static void FormatEvent(LogEvent logEvent, TextWriter output, JsonValueFormatter valueFormatter)
        {
            if (logEvent == null)
            {
                throw new ArgumentNullException("logEvent");
            }

            if (output == null)
            {
                throw new ArgumentNullException("output");
            }

            if (valueFormatter == null)
            {
                throw new ArgumentNullException("valueFormatter");
            }

            output.Write("{\"timestamp\":\"");
            // The "O" format keeps full precision, and after the UTC conversion it ends in Z.
            output.Write(logEvent.Timestamp.UtcDateTime.ToString("O"));

            output.Write("\",\"message\":");
            var message = logEvent.MessageTemplate.Render(logEvent.Properties);
            JsonValueFormatter.WriteQuotedJsonString(message, output);

            // Property tokens that have a format specifier are also rendered on their own. For
            // example, template "Took {Elapsed:0.0} ms" with Elapsed 12.34 adds "r":["12.3"]. The
            // key is left out when no token has a format.
            var tokensWithFormat = logEvent.MessageTemplate.Tokens
                .OfType<PropertyToken>()
                .Where(pt => pt.Format != null)
                .ToList();
            if (tokensWithFormat.Any())
            {
                output.Write(",\"r\":[");
                var delim = "";
                foreach (var r in tokensWithFormat)
                {
                    output.Write(delim);
                    delim = ",";
                    var space = new StringWriter();
                    r.Render(logEvent.Properties, space);
                    JsonValueFormatter.WriteQuotedJsonString(space.ToString(), output);
                }

                output.Write(']');
            }

            // The level is written as a bare number, and logseverity as its LevelMap name.
            output.Write($",\"level\": {(int)logEvent.Level}");
            output.Write(",\"logseverity\":\"" + LevelMap[(int)logEvent.Level] + "\"");

            if (logEvent.Exception != null)
            {
                output.Write(",\"exception\":");
                JsonValueFormatter.WriteQuotedJsonString(logEvent.Exception.ToString(), output);
            }

            foreach (var property in logEvent.Properties)
            {
                // Names are lowercased, so "UserId" is written as "userid". With a leading '@',
                // "@Id" becomes "@@id".
                var name = property.Key.ToLower();
                if (name.Length > 0 && name[0] == '@')
                {
                    // Escape first '@' by doubling
                    name = '@' + name;
                }

                output.Write(',');
                JsonValueFormatter.WriteQuotedJsonString(name, output);
                output.Write(':');
                // Values go through the value formatter, so structured values become nested JSON
                // rather than strings.
                valueFormatter.Format(property.Value, output);
            }

            output.Write('}');
        }

        public void Format(LogEvent logEvent, TextWriter output)
        {
            FormatEvent(logEvent, output, _valueFormatter);
            // The newline ends each event, so a sink writing to a file gets one JSON object per
            // line.
            output.WriteLine();
        }
    }
}
