// Stand-in for the maker's progress notification (PiWeb.Common.ProgressNotification).
using System;
using System.Collections.Generic;

namespace Zenlelio.WELVIREL.PiWeb.Common.ProgressNotification
{
	public enum ProgressMode
	{
		Indeterminate,
		Steps
	}

	public interface INotifier
	{
		ProgressMode ProgressMode { get; set; }
		IDisposable PushScope( int range, int minimum = 0, int maximum = 100 );
		void SetProgress( int? value = null );
		void AddProgress( int steps );
		void SendMessage( string message );
		IDisposable PushMessage( string message );
	}

	/// <summary>Keeps the overall progress (0 to 1) and the current message; a scope maps its own steps into the range of its parent that it was pushed with.</summary>
	public sealed class Notifier : INotifier
	{
		private readonly Stack<Scope> _Scopes = new Stack<Scope>();

		public Notifier()
		{
			_Scopes.Push( new Scope { Start = 0, Span = 1, Minimum = 0, Maximum = 100 } );
		}

		public ProgressMode ProgressMode { get; set; }
		public string Message { get; private set; }
		public double Progress => _Scopes.Peek().Absolute;

		public IDisposable PushScope( int range, int minimum = 0, int maximum = 100 )
		{
			var parent = _Scopes.Peek();
			var child = new Scope { Start = parent.Absolute, Span = parent.Span * range / ( parent.Maximum - parent.Minimum ), Minimum = minimum, Maximum = maximum, Position = minimum };
			_Scopes.Push( child );
			return new Disposer( () =>
			{
				_Scopes.Pop();
				parent.Position += range;
			} );
		}

		/// <summary>Sets the position of the current scope, or moves it one step on.</summary>
		public void SetProgress( int? value = null )
		{
			var scope = _Scopes.Peek();
			scope.Position = value ?? scope.Position + 1;
		}

		public void AddProgress( int steps ) => _Scopes.Peek().Position += steps;

		public void SendMessage( string message ) => Message = message;

		public IDisposable PushMessage( string message )
		{
			var previous = Message;
			Message = message;
			return new Disposer( () => Message = previous );
		}

		private sealed class Scope
		{
			public double Start, Span;
			public int Minimum, Maximum, Position;
			public double Absolute => Start + Span * Math.Min( Position - Minimum, Maximum - Minimum ) / Math.Max( 1, Maximum - Minimum );
		}

		private sealed class Disposer : IDisposable
		{
			private readonly Action _Action;

			public Disposer( Action action )
			{
				_Action = action;
			}

			public void Dispose() => _Action();
		}
	}
}
