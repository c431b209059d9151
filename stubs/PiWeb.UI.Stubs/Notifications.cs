// Stand-in for the maker's notification area and progress overlay (PiWeb.UI.Controls.NotificationArea, PiWeb.UI.Controls.ProgressOverlay).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight.CommandWpf;
using Zenlelio.WELVIREL.PiWeb.Common.ProgressNotification;
using Zenlelio.WELVIREL.PiWeb.UI.Mvvm;

namespace Zenlelio.WELVIREL.PiWeb.UI.Controls.NotificationArea
{
	public enum NotificationType
	{
		Info,
		Success,
		Warning,
		Error
	}

	public sealed class NotificationViewModel : ViewModelBase
	{
		public NotificationType NotificationType { get; set; }
		public string Message { get; set; }
		public bool CanClose { get; set; }
		public bool IsSticky { get; set; }
		public List<(string Text, ICommand Command)> Actions { get; } = new List<(string, ICommand)>();

		public void AddAction( string text, ICommand command ) => Actions.Add( ( text, command ) );
	}

	/// <summary>The notifications shown to the user; sticky ones stay until closed.</summary>
	public sealed class NotificationCollection : ObservableCollection<NotificationViewModel>
	{
		public void Info( string message ) => Notify( NotificationType.Info, message, true, false );
		public void Success( string message ) => Notify( NotificationType.Success, message, true, false );
		public void Warning( string message, bool canClose = true, bool isSticky = false ) => Notify( NotificationType.Warning, message, canClose, isSticky );
		public void Error( string message, bool canClose = true, bool isSticky = false ) => Notify( NotificationType.Error, message, canClose, isSticky );

		public void StickyNotification( NotificationViewModel notification )
		{
			notification.IsSticky = true;
			Add( notification );
		}

		private void Notify( NotificationType type, string message, bool canClose, bool isSticky ) =>
			Add( new NotificationViewModel { NotificationType = type, Message = message, CanClose = canClose, IsSticky = isSticky } );
	}
}

namespace Zenlelio.WELVIREL.PiWeb.UI.Controls.ProgressOverlay
{
	/// <summary>Runs work behind a progress overlay with a notifier, and for cancellable work a token that the cancel command cancels.</summary>
	public sealed class TaskManagerViewModel : ViewModelBase
	{
		private CancellationTokenSource _Cancellation;
		private bool _IsBusy;

		public TaskManagerViewModel()
		{
			CancelCommand = new RelayCommand( () => _Cancellation?.Cancel(), () => _Cancellation != null );
		}

		public ICommand CancelCommand { get; }
		public Notifier Notifier { get; private set; }
		public string Title { get; private set; }

		public bool IsBusy
		{
			get => _IsBusy;
			private set => Set( ref _IsBusy, value );
		}

		public Task Run( Func<INotifier, CancellationToken, Task> work, string title ) => RunCore( async ( notifier, token ) =>
		{
			await work( notifier, token );
			return true;
		}, title, true );

		public Task RunWithoutCancellation( Func<INotifier, Task> work, string title ) => RunCore( async ( notifier, _ ) =>
		{
			await work( notifier );
			return true;
		}, title, false );

		public Task<T> RunWithoutCancellation<T>( Func<INotifier, Task<T>> work, string title ) => RunCore( ( notifier, _ ) => work( notifier ), title, false );

		private async Task<T> RunCore<T>( Func<INotifier, CancellationToken, Task<T>> work, string title, bool cancellable )
		{
			using( var cancellation = new CancellationTokenSource() )
			{
				_Cancellation = cancellable ? cancellation : null;
				Notifier = new Notifier();
				Title = title;
				IsBusy = true;
				try
				{
					return await work( Notifier, cancellation.Token );
				}
				finally
				{
					IsBusy = false;
					_Cancellation = null;
				}
			}
		}
	}
}
