/*
 * Helpers for building BigQuery SQL text by hand: EscapeForBq backslash-escapes text for quoted
 * literals, and each filter helper appends a quoted equality condition ending in " and ", or
 * nothing for a blank id.
 */
using System.Text;

namespace Platform.Products.FacetClassifier;

internal static class BqQueryStringBuildingExtensions
{
	/// <summary>
	/// Backslashes are doubled first so the ones added before quotes stay single, e.g. a'b becomes
	/// a\'b.
	/// </summary>
	public static string EscapeForBq(this string @string) => @string
		.Replace(@"\", @"\\")
		.Replace("'", @"\'")
		.Replace("\"", @"\""");

	public static StringBuilder AppendEscaped(this StringBuilder builder, string @string)
	{
		return builder.Append(@string.EscapeForBq());
	}

	/// <summary>
	/// Callers must strip the trailing " and " after the last filter.
	/// </summary>
	public static StringBuilder AddLanguageIdFilter(this StringBuilder builder, string languageId) => string.IsNullOrWhiteSpace(languageId)
		? builder
		: builder.Append($"(language_id = '{languageId.EscapeForBq()}') and ");

	public static StringBuilder AddLocalityIdFilter(this StringBuilder builder, string localityId) => string.IsNullOrWhiteSpace(localityId)
		? builder
		: builder.Append($"(locality_id = '{localityId.EscapeForBq()}') and ");
}
