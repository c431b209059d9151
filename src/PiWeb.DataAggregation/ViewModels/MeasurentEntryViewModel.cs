/*
 * Pairs a part's path information with a date, exposing the part name and the date in local time
 * as read-only values.
 */
namespace Zenlelio.WELVIREL.PiWeb.DataAggregation.ViewModels
{
    using System;
    using Api.DataService.Rest;

    using UI.Mvvm;

    public class MeasurentEntryViewModel : ViewModelBase<PathInformation>
    {
        public MeasurentEntryViewModel(PathInformation part, DateTime date)
            : base(part)
        {
            Name = part.Name;
            // ToLocalTime treats an Unspecified date as UTC and converts it.
            Date = date.ToLocalTime();
        }

        public string Name { get; }

        public DateTime Date { get; }
    }
}
