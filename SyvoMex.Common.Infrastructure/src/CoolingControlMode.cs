/*
 * Chooses whether cooling aims at an absolute target or at an offset temperature.
 */
namespace SyvoMex.Common.Infrastructure
{
    public enum CoolingControlMode
    {
        TargetTemperature = 1, 
        OffsetTemperature = 2
    }
}
