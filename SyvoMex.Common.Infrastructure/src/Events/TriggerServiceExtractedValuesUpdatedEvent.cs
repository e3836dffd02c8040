/*
 * The values the trigger service extracted from its log files (key to value).
 */
using System.Collections.Generic;
using Prism.Events;

namespace SyvoMex.Common.Infrastructure.Events
{
    public class TriggerServiceExtractedValuesUpdatedEvent : PubSubEvent<Dictionary<string, string>>
    {
    }
}
