/*
 * Shows the latest observing-conditions readings as a list of label/value pairs, fed by
 * ObservingConditionsUpdatedEvent from the Prism event aggregator. Each event carries the readings
 * and a status message. The handler rebuilds the list when readings arrive and records whether the
 * last update brought data.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Events;
using Prism.Events;
using Prism.Mvvm;

namespace SyvoMex.Modules.Main.ViewModels
{
  public class WeatherViewModel : BindableBase
  {
    /// <summary>
    /// Starts as an empty collection, so bindings have a list before the first event arrives.
    /// </summary>
    private ObservableCollection<KeyValuePair<string, string>> weatherParameters = new ObservableCollection<KeyValuePair<string, string>>();
    private string statusMessage;
    private bool lastUpdateSuccessful;

    public WeatherViewModel(IEventAggregator eventAggregator)
    {
      // The payload is a tuple: Item1 holds the readings entity, which may be null, and Item2
      // holds the status text.
      eventAggregator.GetEvent<ObservingConditionsUpdatedEvent>().Subscribe(x => this.OnObservingConditionsUpdated(x.Item1, x.Item2));
      this.StatusMessage = ResourceStore.LookupString(47273);
      this.LastUpdateSuccessful = false;
    }

    public ObservableCollection<KeyValuePair<string, string>> WeatherParameters
    {
      get
      {
        return this.weatherParameters;
      }
      set
      {
        this.SetProperty(ref this.weatherParameters, value, ResourceStore.LookupString(47293));
      }
    }

    public string StatusMessage
    {
      get
      {
        return this.statusMessage;
      }
      set
      {
        this.SetProperty(ref this.statusMessage, value, ResourceStore.LookupString(47247));
      }
    }

    public bool LastUpdateSuccessful
    {
      get
      {
        return this.lastUpdateSuccessful;
      }
      set
      {
        this.SetProperty(ref this.lastUpdateSuccessful, value, ResourceStore.LookupString(47261));
      }
    }

    private void OnObservingConditionsUpdated(
      ObservingConditionsEntity observingConditionsEntity,
      string newStatusMessage)
    {
      if (observingConditionsEntity != null)
      {
        // A new collection is built and swapped in whole, so bindings get one property change
        // instead of one per item.
        ObservableCollection<KeyValuePair<string, string>> observableCollection = new ObservableCollection<KeyValuePair<string, string>>();
        foreach (KeyValuePair<string, string> keyValuePair in observingConditionsEntity.ToStringDictionary())
        {
          // Each key gets the looked-up suffix appended for display; values are shown as they are.
          observableCollection.Add(new KeyValuePair<string, string>(keyValuePair.Key + ResourceStore.LookupString(47330), keyValuePair.Value));
        }
        this.WeatherParameters = observableCollection;
        this.LastUpdateSuccessful = true;
      }
      else
        this.LastUpdateSuccessful = false;
      // Runs on both branches, so the status text always reflects the latest event.
      this.StatusMessage = newStatusMessage;
    }
  }
}
