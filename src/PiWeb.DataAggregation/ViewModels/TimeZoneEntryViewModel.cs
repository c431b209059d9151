/*
 * Wraps a time zone as a list entry whose text is the zone's display name.
 */
namespace Zenlelio.WELVIREL.PiWeb.DataAggregation.ViewModels
{
    using System;
    using UI.Mvvm;

    public class TimeZoneEntryViewModel : ViewModelBase<TimeZoneInfo>
    {
        public TimeZoneEntryViewModel(TimeZoneInfo model)
            : base(model)
        {
        }

        public string Name => Model.DisplayName;

        /// <summary>
        /// Returning Name makes the string form of the entry equal its display name.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
