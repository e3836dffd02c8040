/*
 * One step of a chain, holding its process id, its position in the sequence, the input parameter
 * list and the original and previous images. SetResult turns the step's output dictionaries into
 * entries tagged with this step's sequence number.
 */
using System.Collections.Generic;
using System.Linq;
using SyvoMex.Common.Infrastructure.Exceptions;

namespace SyvoMex.Common.Infrastructure.Entities
{
  public class ImageProcessEntity
  {
    public ImageProcessEntity(int processId, int processSequenceNumber, List<ImageProcessingParameterEntry> inputParameters, ImageEntity originalImageEntity, ImageEntity previousImageEntity)
    {
      this.ProcessId = processId;
      this.ProcessSequenceNumber = processSequenceNumber;
      this.InputParameters = inputParameters;
      this.OriginalImageEntity = originalImageEntity;
      this.PreviousImageEntity = previousImageEntity;
    }

    /// <summary>
    /// Null dictionaries produce empty lists, so both output lists are non-null after this call.
    /// </summary>
    public void SetResult(ImageEntity processedImageEntity, Dictionary<int, object> outputParameters, Dictionary<int, object> outputParametersToPreserve)
    {
      this.ProcessedImageEntity = processedImageEntity;
      this.OutputParameters = new List<ImageProcessingParameterEntry>();
      this.OutputParametersToPreserve = new List<ImageProcessingParameterEntry>();
      if (outputParameters != null)
      {
        foreach (var parameter in outputParameters)
          this.OutputParameters.Add(new ImageProcessingParameterEntry(this.ProcessSequenceNumber, parameter.Key, parameter.Value));
      }

      if (outputParametersToPreserve != null)
      {
        foreach (var parameter in outputParametersToPreserve)
          this.OutputParametersToPreserve.Add(new ImageProcessingParameterEntry(this.ProcessSequenceNumber, parameter.Key, parameter.Value));
      }
    }

    /// <summary>
    /// Matches on both the id and this step's sequence number, so each step reads only its own
    /// inputs from a list that can hold entries for several steps. Throws when none match.
    /// </summary>
    public object GetInputParameterById(int parameterId)
    {
      var parameter = this.InputParameters.FirstOrDefault(x => x.ImageProcessParameterId == parameterId && x.ImageProcessSequenceNumber == this.ProcessSequenceNumber);
      if (parameter != null)
        return parameter.ImageProcessParameterValue;

      throw new CriticalImagingLoopException("Input Parameter Not Found");
    }

    /// <summary>
    /// Ignores the sequence number and returns the value of the first entry with this id from any
    /// step, or null when there is none.
    /// </summary>
    public object GetPreviousOutputParameterById(int parameterId)
    {
      return this.InputParameters.FirstOrDefault(x => x.ImageProcessParameterId == parameterId)?.ImageProcessParameterValue;
    }

    private List<ImageProcessingParameterEntry> InputParameters { get; }

    public ImageEntity OriginalImageEntity { get; }

    public ImageEntity PreviousImageEntity { get; }

    public List<ImageProcessingParameterEntry> OutputParameters { get; private set; }

    public List<ImageProcessingParameterEntry> OutputParametersToPreserve { get; private set; }

    public ImageEntity ProcessedImageEntity { get; private set; }

    public int ProcessId { get; }

    public int ProcessSequenceNumber { get; }
  }
}
