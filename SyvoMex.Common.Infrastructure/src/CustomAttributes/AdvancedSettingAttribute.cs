/*
 * Attribute that marks a member as an advanced setting, read back through IsAdvancedSetting.
 */
using System;

namespace SyvoMex.Common.Infrastructure.CustomAttributes
{
    public class AdvancedSettingAttribute : Attribute
    {
        private bool isAdvancedSetting;

        /// <summary>
        /// Leaves the flag false, so the bare attribute marks nothing as advanced.
        /// </summary>
        public AdvancedSettingAttribute()
        {
            
        }

        public AdvancedSettingAttribute(bool isAdvancedSetting)
        {
            this.isAdvancedSetting = isAdvancedSetting;
        }

        public bool IsAdvancedSetting => isAdvancedSetting;
    }
}
