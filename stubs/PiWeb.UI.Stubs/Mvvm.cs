// Stand-in for the maker's MVVM base classes and commands (PiWeb.UI.Mvvm, PiWeb.UI.Commanding, PiWeb.UI.Util), and MVVM Light's RelayCommand (not served).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Zenlelio.WELVIREL.PiWeb.UI.Messaging;

namespace Zenlelio.WELVIREL.PiWeb.UI.Mvvm
{
	public abstract class ViewModelBase : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		public IMessenger MessengerInstance { get; set; } = Messenger.Default;

		/// <summary>Called by the view that shows this view model.</summary>
		public void Attach() => OnAttached();

		/// <summary>Called by the view when it no longer shows this view model.</summary>
		public void Detach() => OnDetached();

		protected virtual void OnAttached()
		{
		}

		protected virtual void OnDetached()
		{
		}

		protected void RaisePropertyChanged( [CallerMemberName] string propertyName = null ) => PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( propertyName ) );

		protected bool Set<T>( ref T field, T value, [CallerMemberName] string propertyName = null )
		{
			if( EqualityComparer<T>.Default.Equals( field, value ) )
				return false;
			field = value;
			RaisePropertyChanged( propertyName );
			return true;
		}

		/// <summary>Sets the property named by the expression (such as <c>() => Model.Name</c>) and raises the change for the calling property.</summary>
		protected bool Set<T>( Expression<Func<T>> property, T value, [CallerMemberName] string propertyName = null )
		{
			var member = (MemberExpression)property.Body;
			var target = Expression.Lambda( member.Expression ).Compile().DynamicInvoke();
			var info = (PropertyInfo)member.Member;
			if( EqualityComparer<T>.Default.Equals( (T)info.GetValue( target ), value ) )
				return false;
			info.SetValue( target, value );
			RaisePropertyChanged( propertyName );
			return true;
		}
	}

	public abstract class ViewModelBase<T> : ViewModelBase
	{
		protected ViewModelBase( T model )
		{
			Model = model;
		}

		public T Model { get; }
	}
}

namespace Zenlelio.WELVIREL.PiWeb.UI.Commanding
{
	/// <summary>A command that runs an asynchronous action and cannot run again until it has finished.</summary>
	public sealed class AsyncCommand : ICommand
	{
		private readonly Func<Task> _Execute;
		private bool _IsRunning;

		public AsyncCommand( Func<Task> execute )
		{
			_Execute = execute;
		}

		public event EventHandler CanExecuteChanged;

		public bool CanExecute( object parameter ) => !_IsRunning;

		public async void Execute( object parameter )
		{
			_IsRunning = true;
			CanExecuteChanged?.Invoke( this, EventArgs.Empty );
			try
			{
				await _Execute();
			}
			finally
			{
				_IsRunning = false;
				CanExecuteChanged?.Invoke( this, EventArgs.Empty );
			}
		}
	}
}

namespace Zenlelio.WELVIREL.PiWeb.UI.Util
{
	public interface IClosingHandler
	{
		void Close();
	}
}

namespace GalaSoft.MvvmLight.CommandWpf
{
	public class RelayCommand : ICommand
	{
		private readonly Action _Execute;
		private readonly Func<bool> _CanExecute;

		/// <summary>
		/// Unlike MVVM Light, which throws ArgumentNullException for a null execute action, this
		/// stub stores null without a check.
		/// </summary>
		public RelayCommand( Action execute, Func<bool> canExecute = null )
		{
			_Execute = execute;
			_CanExecute = canExecute;
		}

		public event EventHandler CanExecuteChanged
		{
			add => CommandManager.RequerySuggested += value;
			remove => CommandManager.RequerySuggested -= value;
		}

		public bool CanExecute( object parameter ) => _CanExecute?.Invoke() ?? true;

		/// <summary>
		/// MVVM Light runs the action only when CanExecute returns true, while this stub calls it
		/// without checking.
		/// </summary>
		public void Execute( object parameter ) => _Execute();
	}

	public class RelayCommand<T> : ICommand
	{
		private readonly Action<T> _Execute;

		public RelayCommand( Action<T> execute )
		{
			_Execute = execute;
		}

		public event EventHandler CanExecuteChanged
		{
			add => CommandManager.RequerySuggested += value;
			remove => CommandManager.RequerySuggested -= value;
		}

		public bool CanExecute( object parameter ) => true;

		public void Execute( object parameter ) => _Execute( (T)parameter );
	}
}
