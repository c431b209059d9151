// Stand-in for the maker's inspection plan tree with check boxes (PiWeb.InspectionPlan.UI.ViewModels, PiWeb.UI.ViewModels) over a filtered model.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zenlelio.WELVIREL.NGPS.Data.Qdb.InspectionPlan.Filter;
using Zenlelio.WELVIREL.PiWeb.Api.Common.Client;
using Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest;
using Zenlelio.WELVIREL.PiWeb.InspectionPlan;
using Zenlelio.WELVIREL.PiWeb.UI.Controls.NotificationArea;
using Zenlelio.WELVIREL.PiWeb.UI.Mvvm;
using Zenlelio.WELVIREL.PiWeb.UI.ViewModels;

namespace Zenlelio.WELVIREL.NGPS.Data.Qdb.InspectionPlan.Filter
{
	/// <summary>The conditions an inspection plan entity must meet to be shown; an empty filter shows all.</summary>
	public sealed class Filter
	{
		public AndFilterChain<IInspectionPlanEntity> Chain { get; } = new AndFilterChain<IInspectionPlanEntity>();
	}
}

namespace Zenlelio.WELVIREL.PiWeb.UI.ViewModels
{
	public sealed class CheckedChangedEventArgs : EventArgs
	{
		public CheckedChangedEventArgs( PathInformation path, bool isChecked )
		{
			Path = path;
			IsChecked = isChecked;
		}

		public PathInformation Path { get; }
		public bool IsChecked { get; }
	}
}

namespace Zenlelio.WELVIREL.PiWeb.InspectionPlan.UI.ViewModels
{
	/// <summary>The children of a model that pass the filter, only the parts when asked.</summary>
	public sealed class FilteringInspectionPlanModel : IDisposable
	{
		private readonly AbstractInspectionPlanModel _Model;
		private readonly Filter _Filter;

		public FilteringInspectionPlanModel( AbstractInspectionPlanModel model, Filter filter )
		{
			_Model = model;
			_Filter = filter;
		}

		public bool ShowPartsOnly { get; set; }

		public IEnumerable<IInspectionPlanEntity> GetChildren( PathInformation path ) => _Model.GetChildren( path )
			.Where( e => !ShowPartsOnly || e.Type != InspectionPlanEntity.Characteristic )
			.Where( _Filter.Chain.IsValid );

		/// <summary>The in-memory model holds no connection of its own to release.</summary>
		public void Dispose()
		{
		}
	}

	public sealed class InspectionPlanItemViewModel : ViewModelBase
	{
		private readonly InspectionPlanViewModel _Tree;
		private bool _IsChecked;
		private bool _IsExpanded;

		public InspectionPlanItemViewModel( InspectionPlanViewModel tree, PathInformation path, bool isChecked )
		{
			_Tree = tree;
			Path = path;
			_IsChecked = isChecked;
		}

		public PathInformation Path { get; }

		public bool IsExpanded
		{
			get => _IsExpanded;
			set => Set( ref _IsExpanded, value );
		}

		public bool IsChecked
		{
			get => _IsChecked;
			set
			{
				if( Set( ref _IsChecked, value ) )
					_Tree.OnChecked( this );
			}
		}
	}

	/// <summary>The tree of a filtered model with check boxes; checking a node raises <see cref="CheckedStateChanged"/>.</summary>
	public sealed class InspectionPlanViewModel : ViewModelBase, IDisposable
	{
		private readonly List<InspectionPlanItemViewModel> _Items = new List<InspectionPlanItemViewModel>();
		private InspectionPlanItemViewModel _ScrollTarget;

		public InspectionPlanViewModel( FilteringInspectionPlanModel model, ILoginRequestHandler loginRequestHandler, NotificationCollection notifications )
		{
			Model = model;
		}

		public event EventHandler<CheckedChangedEventArgs> CheckedStateChanged;

		public FilteringInspectionPlanModel Model { get; }
		public bool MultiSelect { get; set; }
		public bool ShowCheckBoxes { get; set; }
		public bool CheckRekursive { get; set; }
		public bool InitialChecked { get; set; }

		public IEnumerable<InspectionPlanItemViewModel> AllItems => _Items;

		public PathInformation[] CheckedPaths => _Items.Where( item => item.IsChecked ).Select( item => item.Path ).ToArray();

		/// <summary>The item the view scrolls to.</summary>
		public InspectionPlanItemViewModel ScrollTarget
		{
			get => _ScrollTarget;
			private set => Set( ref _ScrollTarget, value );
		}

		/// <summary>Loads the top nodes and the nodes from the root down to each path, and expands them when asked.</summary>
		public Task ExpandPathsAsync( IEnumerable<PathInformation> paths, bool expandLast, bool expandParents )
		{
			foreach( var path in paths.Prepend( new PathInformation( Array.Empty<PathElement>() ) ) )
			{
				for( var depth = 0; depth <= path.Count(); depth++ )
				{
					var parent = new PathInformation( path.Take( depth ) );
					foreach( var child in Model.GetChildren( parent ).Where( child => _Items.All( item => !item.Path.Equals( child.Path ) ) ) )
						_Items.Add( new InspectionPlanItemViewModel( this, child.Path, InitialChecked ) );
					var node = _Items.FirstOrDefault( item => item.Path.Equals( parent ) );
					if( node != null )
						node.IsExpanded = depth < path.Count() ? expandParents : expandLast;
				}
			}
			RaisePropertyChanged( nameof( AllItems ) );
			return Task.CompletedTask;
		}

		public void CheckNodes( IEnumerable<PathInformation> paths )
		{
			foreach( var item in _Items.Where( item => paths.Contains( item.Path ) ) )
				item.IsChecked = true;
		}

		public void ScrollIntoView( PathInformation path ) => ScrollTarget = _Items.FirstOrDefault( item => item.Path.Equals( path ) );

		internal void OnChecked( InspectionPlanItemViewModel item )
		{
			if( CheckRekursive )
			{
				foreach( var child in _Items.Where( i => i.Path.Count() > item.Path.Count() && i.Path.Take( item.Path.Count() ).SequenceEqual( item.Path ) ) )
					child.IsChecked = item.IsChecked;
			}
			CheckedStateChanged?.Invoke( this, new CheckedChangedEventArgs( item.Path, item.IsChecked ) );
		}

		public void Dispose() => _Items.Clear();
	}
}
