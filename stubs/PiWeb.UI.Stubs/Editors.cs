// Stand-in for the maker's filter condition and write action editors (NGPS.Data.Qdb.Controls, NGPS.Data.Qdb.ViewModels) and the changeable collection (Zenlelio.WELVIREL.Collections, Globals).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using Zenlelio.WELVIREL.Collections;
using Zenlelio.WELVIREL.Globals;
using Zenlelio.WELVIREL.Globals.SystemExpressions.Semantics.SystemVariables;
using Zenlelio.WELVIREL.NGPS.Data.Qdb.Controls;
using Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest;
using Zenlelio.WELVIREL.PiWeb.InspectionPlan;
using Zenlelio.WELVIREL.PiWeb.UI.Mvvm;

namespace Zenlelio.WELVIREL.Globals
{
	public sealed class ChangeRaisedEventArgs : EventArgs
	{
	}
}

namespace Zenlelio.WELVIREL.Collections
{
	/// <summary>A collection that raises <see cref="Changed"/> whenever its items change.</summary>
	public sealed class ChangeableCollectionWrapper<T>
	{
		public ChangeableCollectionWrapper( IEnumerable<T> items )
		{
			Collection = new ObservableCollection<T>( items );
			Collection.CollectionChanged += ( sender, e ) => Changed?.Invoke( this, new ChangeRaisedEventArgs() );
		}

		public event EventHandler<ChangeRaisedEventArgs> Changed;

		public ObservableCollection<T> Collection { get; }
	}
}

namespace Zenlelio.WELVIREL.NGPS.Data.Qdb.Controls
{
	/// <summary>A field other than an attribute (such as a measured value) that a condition can test; the stand-in offers none.</summary>
	public sealed class FieldDefinition
	{
	}

	/// <summary>Gives the condition editor the model and the parts in which to look up attribute values.</summary>
	public sealed class InspectionPlanAccessService
	{
		private readonly Func<Guid[]> _GetSearchParts;

		public InspectionPlanAccessService( AbstractInspectionPlanModel model, Func<Guid[]> getSearchParts )
		{
			Model = model;
			_GetSearchParts = getSearchParts;
		}

		public AbstractInspectionPlanModel Model { get; }

		public Guid[] SearchParts => _GetSearchParts();
	}
}

namespace Zenlelio.WELVIREL.NGPS.Data.Qdb.ViewModels
{
	public sealed class AttributeDefinitionViewModel : ViewModelBase<AbstractAttributeDefinition>
	{
		public AttributeDefinitionViewModel( AbstractAttributeDefinition model, Entity? entityType ) : base( model )
		{
			EntityType = entityType;
		}

		public ushort Key => Model.Key;
		public string Description => Model.Description;
		public Entity? EntityType { get; }
	}

	/// <summary>One condition and the attributes it can test, grouped by the view.</summary>
	public sealed class FilterConditionViewModel : ViewModelBase<ConditionDescription>
	{
		public FilterConditionViewModel( ConditionDescription model, IEnumerable<DefinitionItem> availableDefinitions ) : base( model )
		{
			AvailableDefinitionsView = new ListCollectionView( availableDefinitions.ToList() );
		}

		public ICollectionView AvailableDefinitionsView { get; }

		public sealed record DefinitionItem( AbstractAttributeDefinition Definition, Entity Entity );
	}

	/// <summary>Edits the conditions of a changeable collection; there is one condition view model per condition.</summary>
	public sealed class FilterConditionEditorViewModel : ViewModelBase<ChangeableCollectionWrapper<ConditionDescription>>
	{
		private readonly FilterConditionViewModel.DefinitionItem[] _AvailableDefinitions;

		public FilterConditionEditorViewModel( ChangeableCollectionWrapper<ConditionDescription> model, AbstractInspectionPlanModel inspectionPlanModel,
			Dictionary<AbstractAttributeDefinition, Entity> visibleAttributes, Dictionary<FieldDefinition, Entity> fieldDefinitions,
			InspectionPlanAccessService accessService, ISystemVarCollectionProvider expressionContext, bool showEntities ) : base( model )
		{
			_AvailableDefinitions = visibleAttributes.Select( pair => new FilterConditionViewModel.DefinitionItem( pair.Key, pair.Value ) ).ToArray();
			Model.Changed += OnChanged;
			OnChanged( null, null );
		}

		public FilterConditionViewModel[] ConditionViewModels { get; private set; }

		public void Cleanup() => Model.Changed -= OnChanged;

		private void OnChanged( object sender, ChangeRaisedEventArgs e )
		{
			ConditionViewModels = Model.Collection.Select( condition => new FilterConditionViewModel( condition, _AvailableDefinitions ) ).ToArray();
			RaisePropertyChanged( nameof( ConditionViewModels ) );
		}
	}
}

namespace Zenlelio.WELVIREL.NGPS.Data.Qdb.Controls.Wpf.Viewmodels
{
	/// <summary>Edits the write actions; <see cref="ActionsChanged"/> follows every change of <see cref="Model"/>.</summary>
	public sealed class WriteAttributeActionEditorViewModel : ViewModelBase<ObservableCollection<WriteAttributeAction>>
	{
		public WriteAttributeActionEditorViewModel( IEnumerable<WriteAttributeAction> actions, AbstractAttributeDefinition[] attributes, CatalogCollection catalogs, ISystemVarCollectionProvider expressionContext )
			: base( new ObservableCollection<WriteAttributeAction>( actions ) )
		{
			Attributes = attributes;
			Catalogs = catalogs;
			ExpressionContext = expressionContext;
			Model.CollectionChanged += ( sender, e ) => ActionsChanged?.Invoke( this, EventArgs.Empty );
		}

		public event EventHandler ActionsChanged;

		public AbstractAttributeDefinition[] Attributes { get; }
		public CatalogCollection Catalogs { get; }
		public ISystemVarCollectionProvider ExpressionContext { get; }
	}
}
