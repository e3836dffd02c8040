using System;

namespace SyvoMex.Common.Infrastructure
{
    /// <summary>
    /// Provides a value for use in configuring image processing.
    /// </summary>
    [Serializable]
    public class ImageProcessingParameterEntry
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ImageProcessingParameterEntry"/> class.
        /// </summary>
        public ImageProcessingParameterEntry()
        {

        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ImageProcessingParameterEntry"/> class.
        /// </summary>
        /// <param name="imageProcessSequenceNumber">The image process sequence number.</param>
        /// <param name="imageProcessParameterId">The unique identifier for the type of the parameter.</param>
        /// <param name="imageProcessParameterValue">The processing parameter value.</param>
        public ImageProcessingParameterEntry(int imageProcessSequenceNumber,
                                             int imageProcessParameterId,
                                             object imageProcessParameterValue)
        {
            this.ImageProcessSequenceNumber = imageProcessSequenceNumber;
            this.ImageProcessParameterId = imageProcessParameterId;
            this.ImageProcessParameterValue = imageProcessParameterValue;
        }

        /// <summary>
        /// Gets the image process sequence number.
        /// </summary>
        public int ImageProcessSequenceNumber { get; set; }

        /// <summary>
        /// Gets the unique identifier for the type of the parameter.
        /// </summary>
        public int ImageProcessParameterId { get; set; }

        /// <summary>
        /// Gets the image processing parameter value.
        /// </summary>
        public object ImageProcessParameterValue { get; set; }
    }
}
