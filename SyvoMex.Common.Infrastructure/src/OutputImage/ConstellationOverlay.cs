/*
 * Keeps the IImageAltAzMapper passed to its constructor in a private field for the instance's
 * lifetime.
 */
using BitFactory.Logging;

namespace SyvoMex.Common.Infrastructure.OutputImage
{
    internal class ConstellationOverlay
        {
            private IImageAltAzMapper imageAltAzMapper;

            /// <summary>
            /// The argument is stored as given, with no null check.
            /// </summary>
            public ConstellationOverlay(IImageAltAzMapper imageAltAzMapper)
            {
                this.imageAltAzMapper = imageAltAzMapper;
            }
        }
    }
