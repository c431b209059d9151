// Plain stand-in for the maker's system expression engine (Globals.SystemExpressions): evaluates the ${ ... } parts of a text with literals,
// system variables and functions, calls, '+', parentheses and 'if .. then .. else'.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Zenlelio.WELVIREL.Globals.SystemExpressions.Semantics.Evaluation;
using Zenlelio.WELVIREL.Globals.SystemExpressions.Semantics.SystemVariables;

namespace Zenlelio.WELVIREL.Globals.SystemExpressions.Semantics.Evaluation
{
	public sealed class FormatInformations
	{
		public FormatInformations( CultureInfo culture )
		{
			Culture = culture;
		}

		public CultureInfo Culture { get; }
	}
}

namespace Zenlelio.WELVIREL.Globals.SystemExpressions.Semantics.SystemVariables
{
	/// <summary>A system function or variable: gets the user data of the evaluation and the arguments of the call.</summary>
	public delegate object SystemFunction( object userData, object[] arguments );

	public interface ISystemVarCollection
	{
		void Add( string name, SystemFunction function );
		SystemFunction Get( string name );
	}

	public interface ISystemVarCollectionProvider
	{
		ISystemVarCollection SystemVariables { get; }
		object UserData { get; }
	}
}

namespace Zenlelio.WELVIREL.Globals.SystemExpressions.Semantics.SystemVariables.Dynamics
{
	public static class SystemVarCollectionHelper
	{
		/// <summary>A collection with the standard functions RegEx.Match, RegEx.ExtractMatch, String.IsEmpty and ToInt.</summary>
		public static ISystemVarCollection CreateStandardCollection()
		{
			var collection = new SystemVarCollection();
			collection.Add( "RegEx.Match", ( _, a ) => Regex.IsMatch( SystemExpressionEngine.ToText( a[ 1 ] ), SystemExpressionEngine.ToText( a[ 0 ] ) ) );
			collection.Add( "RegEx.ExtractMatch", ( _, a ) => Regex.Match( SystemExpressionEngine.ToText( a[ 1 ] ), SystemExpressionEngine.ToText( a[ 0 ] ) ).Groups[ Convert.ToInt32( a[ 2 ], CultureInfo.InvariantCulture ) ].Value );
			collection.Add( "String.IsEmpty", ( _, a ) => string.IsNullOrEmpty( SystemExpressionEngine.ToText( a[ 0 ] ) ) );
			collection.Add( "ToInt", ( _, a ) => Convert.ToInt32( a[ 0 ], CultureInfo.InvariantCulture ) );
			return collection;
		}

		private sealed class SystemVarCollection : ISystemVarCollection
		{
			private readonly Dictionary<string, SystemFunction> _Functions = new Dictionary<string, SystemFunction>();

			public void Add( string name, SystemFunction function ) => _Functions[ name ] = function;

			public SystemFunction Get( string name ) => _Functions.TryGetValue( name, out var function ) ? function : null;
		}
	}

	public sealed class SystemVarParser
	{
		private readonly ISystemVarCollection _Collection;

		public SystemVarParser( ISystemVarCollection collection )
		{
			_Collection = collection;
		}

		/// <summary>Adds the type's public static methods; a first parameter more than the call's arguments gets the user data.</summary>
		public void IncludeStatics( Type type )
		{
			foreach( var method in type.GetMethods( BindingFlags.Public | BindingFlags.Static ) )
			{
				var parameters = method.GetParameters();
				_Collection.Add( method.Name, ( userData, arguments ) =>
				{
					var values = parameters.Length > arguments.Length ? arguments.Prepend( userData ).ToArray() : arguments;
					return method.Invoke( null, values.Select( ( v, i ) => v == null || parameters[ i ].ParameterType.IsInstanceOfType( v ) ? v : Convert.ChangeType( v, parameters[ i ].ParameterType, CultureInfo.InvariantCulture ) ).ToArray() );
				} );
			}
		}
	}
}

namespace Zenlelio.WELVIREL.Globals.SystemExpressions
{
	public sealed class SystemExpressionEngine
	{
		private static readonly Regex Token = new Regex( @"\G\s*(?:(?<num>\d+(?:\.\d+)?)|'(?<str>[^']*)'|(?<id>[A-Za-z_]\w*(?:\.[A-Za-z_]\w*)*)|(?<sym>[()+,]))" );

		[ThreadStatic]
		private static SystemExpressionEngine _ThreadInstance;

		public static SystemExpressionEngine ThreadInstance => _ThreadInstance ??= new SystemExpressionEngine();

		/// <summary>Evaluates the text: a text that is one ${ ... } part gives its value, else the parts are written into the text.</summary>
		public object ParseAndEval( ISystemVarCollection variables, object userData, string text, FormatInformations format )
		{
			var result = new StringBuilder();
			var position = 0;
			while( position < text.Length )
			{
				var start = text.IndexOf( "${", position, StringComparison.Ordinal );
				if( start < 0 )
					break;
				var end = FindEnd( text, start + 2 );
				var value = new Parser( text.Substring( start + 2, end - start - 2 ), variables, userData ).ParseAll()();
				if( start == 0 && end == text.Length - 1 )
					return value;
				result.Append( text, position, start - position ).Append( ToText( value, format.Culture ) );
				position = end + 1;
			}
			return result.Append( text.Substring( position ) ).ToString();
		}

		internal static string ToText( object value, CultureInfo culture = null ) => Convert.ToString( value, culture ?? CultureInfo.InvariantCulture ) ?? "";

		private static int FindEnd( string text, int position )
		{
			var quoted = false;
			for( ; position < text.Length; position++ )
			{
				if( text[ position ] == '\'' )
					quoted = !quoted;
				else if( text[ position ] == '}' && !quoted )
					return position;
			}
			throw new FormatException( "Missing '}' in expression: " + text );
		}

		private static object Add( object left, object right )
		{
			if( left is DateTime time && right is TimeSpan span )
				return time + span;
			if( left is int a && right is int b )
				return a + b;
			if( IsNumber( left ) && IsNumber( right ) )
				return Convert.ToDouble( left, CultureInfo.InvariantCulture ) + Convert.ToDouble( right, CultureInfo.InvariantCulture );
			return ToText( left ) + ToText( right );
		}

		private static bool IsNumber( object value ) => value is int || value is double || value is long || value is float || value is decimal || value is ushort || value is short;

		/// <summary>Parses the expression into a function, so that only the branch taken by 'if' is evaluated.</summary>
		private sealed class Parser
		{
			private readonly List<(string Kind, string Text)> _Tokens = new List<(string, string)>();
			private readonly ISystemVarCollection _Variables;
			private readonly object _UserData;
			private int _Index;

			public Parser( string expression, ISystemVarCollection variables, object userData )
			{
				_Variables = variables;
				_UserData = userData;
				var position = 0;
				for( var match = Token.Match( expression ); match.Success && match.Length > 0; match = Token.Match( expression, position ) )
				{
					var group = new[] { "num", "str", "id", "sym" }.First( g => match.Groups[ g ].Success );
					_Tokens.Add( ( group, match.Groups[ group ].Value ) );
					position += match.Length;
				}
				if( expression.Substring( position ).Trim().Length > 0 )
					throw new FormatException( "Unexpected text in expression: " + expression.Substring( position ) );
			}

			public Func<object> ParseAll()
			{
				var expression = ParseExpression();
				if( _Index < _Tokens.Count )
					throw new FormatException( "Unexpected '" + _Tokens[ _Index ].Text + "' in expression" );
				return expression;
			}

			private bool Accept( string text )
			{
				if( _Index >= _Tokens.Count || _Tokens[ _Index ].Kind == "str" || _Tokens[ _Index ].Text != text )
					return false;
				_Index++;
				return true;
			}

			private void Expect( string text )
			{
				if( !Accept( text ) )
					throw new FormatException( "Expected '" + text + "' in expression" );
			}

			private Func<object> ParseExpression()
			{
				if( !Accept( "if" ) )
					return ParseSum();
				var condition = ParseExpression();
				Expect( "then" );
				var whenTrue = ParseExpression();
				Expect( "else" );
				var whenFalse = ParseExpression();
				return () => Convert.ToBoolean( condition(), CultureInfo.InvariantCulture ) ? whenTrue() : whenFalse();
			}

			private Func<object> ParseSum()
			{
				var sum = ParsePrimary();
				while( Accept( "+" ) )
				{
					var left = sum;
					var right = ParsePrimary();
					sum = () => Add( left(), right() );
				}
				return sum;
			}

			private Func<object> ParsePrimary()
			{
				if( _Index >= _Tokens.Count )
					throw new FormatException( "Unexpected end of expression" );
				var (kind, text) = _Tokens[ _Index++ ];
				switch( kind )
				{
					case "num":
						object number = text.Contains( '.' ) ? double.Parse( text, CultureInfo.InvariantCulture ) : int.Parse( text, CultureInfo.InvariantCulture );
						return () => number;
					case "str":
						return () => text;
					case "id":
						var function = _Variables.Get( text ) ?? throw new FormatException( "Unknown system variable: " + text );
						var arguments = new List<Func<object>>();
						if( Accept( "(" ) && !Accept( ")" ) )
						{
							do
								arguments.Add( ParseExpression() );
							while( Accept( "," ) );
							Expect( ")" );
						}
						return () => function( _UserData, arguments.Select( a => a() ).ToArray() );
					default:
						if( text != "(" )
							throw new FormatException( "Unexpected '" + text + "' in expression" );
						var inner = ParseExpression();
						Expect( ")" );
						return inner;
				}
			}
		}
	}
}
