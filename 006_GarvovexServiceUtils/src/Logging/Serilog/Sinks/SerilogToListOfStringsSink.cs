/*
 * Serilog sink that renders each event through an output template, by default just the message,
 * and appends the text to a list that the caller supplies and keeps reading.
 */
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;
using System;
using System.Collections.Generic;
using System.IO;

namespace Garvovex.ServiceUtils.Logging.Serilog.Sinks
{
    public class SerilogToListOfStringsSink : ILogEventSink
    {
        private readonly List<string> _list;
        private readonly ITextFormatter _formatter;

        public SerilogToListOfStringsSink(List<string> list, string outputTemplate = "{Message}", IFormatProvider formatProvider = null)
        {
            if (outputTemplate == null)
                throw new ArgumentNullException(nameof(outputTemplate));

            _formatter = new MessageTemplateTextFormatter(outputTemplate, formatProvider);
            _list = list;
        }

        public void Emit(LogEvent logEvent)
        {
            using var stringWriter = new StringWriter();
            _formatter.Format(logEvent, stringWriter);
            // No newline is added unless the template contains one, so each list entry is exactly
            // one event.
            _list.Add(stringWriter.ToString());
        }
    }
}
