/*
 * A log line: message text, the area it came from and its severity; LoggingService writes it to the log of that area.
 */
using BitFactory.Logging;
using System;
using Prism.Events;

namespace SyvoMex.Common.Infrastructure.Events
{
    public class LogMessageEvent : PubSubEvent<Tuple<string, MessageOrigin, LogSeverity>>
    {
    }
}
