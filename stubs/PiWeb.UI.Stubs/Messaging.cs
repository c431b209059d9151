// Stand-in for the maker's messenger with its dialog and file messages (PiWeb.UI.Messaging), the log viewer's log source and message, and the sign-in handler factory.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using log4net;
using log4net.Appender;
using Microsoft.Win32;
using Zenlelio.WELVIREL.PiWeb.Api.Common.Client;
using Zenlelio.WELVIREL.PiWeb.Logging.LogViewer.Common.Infrastructure.LogSources.Factories;
using Zenlelio.WELVIREL.PiWeb.Logging.LogViewer.Common.UI.Messaging;
using Zenlelio.WELVIREL.PiWeb.UI.Messaging;

namespace Zenlelio.WELVIREL.PiWeb.UI.Messaging
{
	public interface IMessenger
	{
		void Send<TMessage>( TMessage message );
		Task<TResult> SendAsync<TMessage, TResult>( TMessage message );
		MessageBoxResult ShowDialog( string caption, string text, MessageBoxButton button, MessageBoxImage image );
	}

	/// <summary>Shows the dialogs that the messages ask for: file dialogs, message boxes, and the log files in the system's viewer.</summary>
	public sealed class Messenger : IMessenger
	{
		public static Messenger Default { get; } = new Messenger();

		public void Send<TMessage>( TMessage message )
		{
			switch( message )
			{
				case OpenFileDialogMessage open:
					var openDialog = new OpenFileDialog { FileName = open.DefaultFileName, Filter = open.Filters, Multiselect = open.MultiSelect };
					open.Callback( openDialog.ShowDialog(), openDialog.FileNames );
					break;
				case SaveFileDialogMessage save:
					var saveDialog = new SaveFileDialog { FileName = save.FileName, Filter = save.Filters };
					save.Callback( saveDialog.ShowDialog(), saveDialog.FileName );
					break;
				default:
					throw new NotSupportedException( "No dialog for " + typeof( TMessage ).Name );
			}
		}

		public Task<TResult> SendAsync<TMessage, TResult>( TMessage message )
		{
			if( !( message is ShowLogWindowMessage log ) || typeof( TResult ) != typeof( bool ) )
				throw new NotSupportedException( "No dialog for " + typeof( TMessage ).Name );

			foreach( var path in log.Source.FilePaths )
				Process.Start( new ProcessStartInfo( path ) { UseShellExecute = true } );
			return Task.FromResult( (TResult)(object)true );
		}

		public MessageBoxResult ShowDialog( string caption, string text, MessageBoxButton button, MessageBoxImage image ) => MessageBox.Show( text, caption, button, image );
	}

	public sealed class OpenFileDialogMessage
	{
		public OpenFileDialogMessage( Action<bool?, string[]> callback )
		{
			Callback = callback;
		}

		public Action<bool?, string[]> Callback { get; }
		public string DefaultFileName { get; set; }
		public string Filters { get; set; }
		public bool MultiSelect { get; set; }

		/// <summary>The filter text of a file dialog, with an entry for all files when asked.</summary>
		public static string ToFileExtensionFilters( string filter, bool addAllFiles ) => addAllFiles ? filter + "|*.*|*.*" : filter;
	}

	public sealed class SaveFileDialogMessage
	{
		public SaveFileDialogMessage( Action<bool?, string> callback )
		{
			Callback = callback;
		}

		public Action<bool?, string> Callback { get; }
		public string FileName { get; set; }
		public string Filters { get; set; }
	}
}

namespace Zenlelio.WELVIREL.PiWeb.Logging.LogViewer.Common.Infrastructure.LogSources.Factories
{
	public sealed class LogSource
	{
		public LogSource( string[] filePaths )
		{
			FilePaths = filePaths;
		}

		public string[] FilePaths { get; }
	}

	public static class LogSourceFactory
	{
		/// <summary>A source over the files that the log4net configuration writes to, when they exist.</summary>
		public static bool TryCreateConfigurationBasedLogSource( out LogSource logSource, out string[] filePaths )
		{
			filePaths = LogManager.GetAllRepositories().SelectMany( repository => repository.GetAppenders() ).OfType<FileAppender>().Select( appender => appender.File ).ToArray();
			logSource = filePaths.Length > 0 && filePaths.All( File.Exists ) ? new LogSource( filePaths ) : null;
			return logSource != null;
		}
	}
}

namespace Zenlelio.WELVIREL.PiWeb.Logging.LogViewer.Common.UI.Messaging
{
	public sealed class ShowLogWindowMessage
	{
		public ShowLogWindowMessage( LogSource source )
		{
			Source = source;
		}

		public LogSource Source { get; }
	}
}

namespace Zenlelio.WELVIREL.PiWeb.Connection.Models.Login.RequestHandlers
{
	public static class LoginRequestHandlerFactory
	{
		/// <summary>Plain stand-in for sign-in: the stand-in server asks for no credentials, so the handler has nothing to ask the user.</summary>
		public static ILoginRequestHandler CreateFromMessenger( IMessenger messenger ) => new MessengerLoginRequestHandler();

		private sealed class MessengerLoginRequestHandler : ILoginRequestHandler
		{
		}
	}
}
