/*
 * Represents one run of a processing chain. It copies the process ids and input parameters from an
 * ImageProcessChainInstructionsEntity into its own collections and keeps the original and previous
 * images. The processed image and output parameters arrive later through SetResult.
 */
using System.Collections.Generic;
using System.Linq;
using SyvoMex.Common.Infrastructure.Exceptions;

namespace SyvoMex.Common.Infrastructure.Entities
{
  public class ImageProcessChainEntity
  {
    public ImageProcessChainEntity(ImageProcessChainInstructionsEntity imageProcessChainInstructionsEntity, ImageEntity originalImageEntity, ImageEntity previousImageEntity)
    {
      // A new SortedList is filled, so later edits to the instructions' own list do not reach this
      // chain; the order follows the keys.
      this.ProcessIdSequence = new SortedList<int, int>();
      foreach (var process in imageProcessChainInstructionsEntity.ProcessIds)
        this.ProcessIdSequence.Add(process.Key, process.Value);

      this.InputParameters = new List<ImageProcessingParameterEntry>();
      this.InputParameters.AddRange(imageProcessChainInstructionsEntity.InputParameters);

      this.OriginalImageEntity = originalImageEntity;
      this.PreviousImageEntity = previousImageEntity;
    }

    public List<ImageProcessingParameterEntry> InputParameters { get; }

    public ImageEntity OriginalImageEntity { get; }

    public ImageEntity PreviousImageEntity { get; }

    public List<ImageProcessingParameterEntry> OutputParameters { get; private set; }

    public ImageEntity ProcessedImageEntity { get; private set; }

    public SortedList<int, int> ProcessIdSequence { get; }

    public void SetResult(ImageEntity processedImageEntity, List<ImageProcessingParameterEntry> outputParameters)
    {
      this.ProcessedImageEntity = processedImageEntity;
      this.OutputParameters = outputParameters;
    }

    /// <summary>
    /// Throws if SetResult has not yet run (OutputParameters is null) or if no output has this id;
    /// otherwise the first match wins.
    /// </summary>
    public object GetOutputParameter(int parameterId)
    {
      var parameter = this.OutputParameters?.FirstOrDefault(x => x.ImageProcessParameterId == parameterId);
      if (parameter != null)
        return parameter.ImageProcessParameterValue;

      throw new CriticalImagingLoopException("Outputparameter not found.");
    }
  }
}
