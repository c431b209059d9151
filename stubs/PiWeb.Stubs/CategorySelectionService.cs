// Stand-in for the maker's category selection service (NGPS.Data.Qdb.CategorySelectionService): the name of the undefined category.
namespace Zenlelio.WELVIREL.NGPS.Data.Qdb.CategorySelectionService
{
	public static class CategorySelectionService
	{
		public sealed class Category
		{
			private Category( string value )
			{
				Value = value;
			}

			/// <summary>The group of characteristics without a value.</summary>
			public static Category InvariantUndefined { get; } = new Category( "Undefined" );

			public string Value { get; }
		}
	}
}
