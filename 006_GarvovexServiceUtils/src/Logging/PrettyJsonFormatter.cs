/*
 * Writes the same JSON as JsonFormatter, but indented for reading: it formats into a string,
 * parses that with Json.NET and writes it back out.
 */
using Newtonsoft.Json.Linq;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Json;
using System.IO;

namespace Garvovex.ServiceUtils.Logging
{
    public class PrettyJsonFormatter : ITextFormatter
    {
        private readonly JsonValueFormatter _valueFormatter;

        public PrettyJsonFormatter(JsonValueFormatter valueFormatter = null)
        {
            _valueFormatter = valueFormatter ?? new JsonValueFormatter(typeTagName: "$type");
        }

        public void Format(LogEvent logEvent, TextWriter output)
        {
            using (var stringWriter = new StringWriter())
            {
                JsonFormatter.FormatEvent(logEvent, stringWriter, _valueFormatter);
                // The output spans several lines, so a line-based reader can't treat each line as
                // one event.
                var jObject = JToken.Parse(stringWriter.ToString());
                output.WriteLine(jObject.ToString(Newtonsoft.Json.Formatting.Indented));
            }
        }
    }
}
