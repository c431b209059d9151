/*
 * Exception that carries both the settings file version and the system version; its message comes
 * from the VersionError_Text resource, formatted with the settings version only.
 */
using System;
using Zenlelio.WELVIREL.PiWeb.Common.Localization;

namespace Zenlelio.WELVIREL.PiWeb.DataAggregation
{
    public class DataAggregationSettingsTooNewException : Exception
    {
        public DataAggregationSettingsTooNewException(Version settingsVersion, Version systemVersion) : base(ResourceHelper.Format<DataAggregationSettingsTooNewException>("VersionError_Text", settingsVersion))
        {
            SettingsVersion = settingsVersion;
            SystemVersion = systemVersion;
        }

        public Version SettingsVersion { get; }
        public Version SystemVersion { get; }
    }
}
