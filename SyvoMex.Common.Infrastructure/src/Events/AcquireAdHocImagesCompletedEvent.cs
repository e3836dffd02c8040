/*
 * The answer to an ad hoc request: request id, success, the images (null on failure) and an error message.
 */
using System;
using System.Collections.Generic;
using Prism.Events;
using SyvoMex.Common.Infrastructure.Entities;

namespace SyvoMex.Common.Infrastructure.Events
{
    public class AcquireAdHocImagesCompletedEvent : PubSubEvent<Tuple<Guid, bool, List<ImageEntity>, string>>
    {
    }
}
