/*
 * What a camera reports about its cooler: on/off, target and sensor temperature and cooler power.
 * CoolerStateString is the text shown in the status bar.
 */
using System.Globalization;

namespace SyvoMex.Common.Infrastructure.Events
{
    /// <summary>
    /// Holds one immutable snapshot of the cooler readings, set once in the constructor, with any
    /// of the three readings possibly null. CoolerStateString builds the status-bar text from these
    /// values, and ToString returns that same text.
    /// </summary>
    public class CoolerState
    {
        public CoolerState(bool coolerOn, double? targetTemperature, double? currentTemperature, double? coolerPowerPercent)
        {
            CoolerOn = coolerOn;
            TargetTemperature = targetTemperature;
            CurrentTemperature = currentTemperature;
            CoolerPowerPercent = coolerPowerPercent;
        }

        public bool CoolerOn { get; }

        public double? TargetTemperature { get; }

        public double? CurrentTemperature { get; }

        public double? CoolerPowerPercent { get; }

        public string CoolerStateString
        {
            get
            {
                var text = CoolerOn ? "Cooler on" : "Cooler off";
                // Each reading that has no value is left out, and numbers are formatted with the
                // invariant culture. For example, cooler on, target -10, no sensor reading and
                // power 45.6 gives "Cooler on, target -10 °C, power 46 %".
                if (TargetTemperature.HasValue)
                    text += ", target " + TargetTemperature.Value.ToString("0.#", CultureInfo.InvariantCulture) + " °C";
                if (CurrentTemperature.HasValue)
                    text += ", sensor " + CurrentTemperature.Value.ToString("0.#", CultureInfo.InvariantCulture) + " °C";
                // The "0" format rounds the power to a whole percent, so 45.6 shows as 46.
                if (CoolerPowerPercent.HasValue)
                    text += ", power " + CoolerPowerPercent.Value.ToString("0", CultureInfo.InvariantCulture) + " %";
                return text;
            }
        }

        public override string ToString() => CoolerStateString;
    }
}
