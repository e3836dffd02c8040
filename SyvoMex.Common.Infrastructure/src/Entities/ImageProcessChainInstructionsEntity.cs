/*
 * A serializable description of a processing chain, holding process ids ordered by key, typed
 * input parameters, a name and an intermediate-image flag. The parameterless constructor and the
 * setters assign values without checks. Only the full constructor runs CheckParameterTypes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using SyvoMex.Common.Infrastructure.Exceptions;

namespace SyvoMex.Common.Infrastructure.Entities
{
  [Serializable]
  public class ImageProcessChainInstructionsEntity
  {
    private List<ImageProcessingParameterEntry> inputParameters;
    private SortedList<int, int> processIds;
    private string name;
    private bool saveIntermediateImages;

    public ImageProcessChainInstructionsEntity()
    {
    }

    public ImageProcessChainInstructionsEntity(SortedList<int, int> processIds, List<ImageProcessingParameterEntry> inputParameters, string name, bool saveIntermediateImages)
    {
      this.processIds = processIds;
      this.inputParameters = inputParameters;
      this.name = name;
      this.saveIntermediateImages = saveIntermediateImages;

      this.CheckParameterTypes();
    }

    public string Name
    {
      get { return this.name; }
      set { this.name = value; }
    }

    public List<ImageProcessingParameterEntry> InputParameters
    {
      get { return this.inputParameters; }
      set { this.inputParameters = value; }
    }

    public SortedList<int, int> ProcessIds
    {
      get { return this.processIds; }
      set { this.processIds = value; }
    }

    public bool SaveIntermediateImages
    {
      get { return this.saveIntermediateImages; }
      set { this.saveIntermediateImages = value; }
    }

    /// <summary>
    /// For each input, looks for the public field of ImageProcessingParameters whose Id matches;
    /// every such field is cast to ImageProcessingParameterType, and the first match decides. A
    /// nullable declared type accepts null or exactly its underlying type. A non-nullable type
    /// needs a non-null value of exactly that type, so, for example, an int given where a double is
    /// declared fails. An id with no matching field throws.
    /// </summary>
    private void CheckParameterTypes()
    {
      foreach (var parameter in this.InputParameters)
      {
        var typeFound = false;

        var assetFields = typeof(ImageProcessingParameters).GetFields();
        foreach (var field in assetFields)
        {
          var processParameterBase = (ImageProcessingParameterType)field.GetValue(null);
          if (parameter.ImageProcessParameterId != processParameterBase.Id) continue;

          var underlyingtype = Nullable.GetUnderlyingType(processParameterBase.Type);
          if (underlyingtype != null)
          {
            if (parameter.ImageProcessParameterValue != null && parameter.ImageProcessParameterValue.GetType() != underlyingtype)
              throw new CriticalImagingLoopException("The following processing parameter has an incorrect type: " + processParameterBase);

            typeFound = true;
            break;
          }

          if (parameter.ImageProcessParameterValue == null || parameter.ImageProcessParameterValue.GetType() != processParameterBase.Type)
            throw new CriticalImagingLoopException("The following processing parameter has an incorrect type: " + processParameterBase);

          typeFound = true;
          break;
        }

        if (!typeFound)
          throw new CriticalImagingLoopException("The following processing parameter id does not exist: " + parameter.ImageProcessParameterId);
      }
    }
  }
}
