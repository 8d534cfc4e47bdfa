// Stand-in for the maker's Core.Contracts library: a request for one page of a list.
namespace Core.Contracts;

/// <summary>
/// Pages are zero-based; a zero page count means the default one.
/// </summary>
public interface IPageableRequest
{
	/// <summary>Zero-based page index.</summary>
	uint Page { get; }

	/// <summary>Items per page; zero takes <see cref="DefaultPageCount"/>.</summary>
	uint PageCount { get; }

	/// <summary>Smallest page count allowed.</summary>
	uint MinPageCount { get; }

	/// <summary>Largest page count allowed.</summary>
	uint MaxPageCount { get; }

	/// <summary>Page count taken when none is given.</summary>
	uint DefaultPageCount { get; }

	/// <summary>
	/// The page as given and the page count, defaulted when zero and kept within
	/// MinPageCount..MaxPageCount.
	/// </summary>
	(uint Page, uint PageCount) GetNormalizedValues() =>
		(Page, PageCount == 0 ? DefaultPageCount : Math.Clamp(PageCount, MinPageCount, MaxPageCount));
}
