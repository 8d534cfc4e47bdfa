using System.Collections.Immutable;
using Core.Contracts;

namespace Platform.Products.FacetClassifier.Contracts.Facets;

/// <summary>
/// A facet with its markup and classes. MarkedUpByCutsPercent is a whole percent.
/// </summary>
public record Facet(
	Guid Id,
	string Name,
	string Gtin,
	Localization Localization,
	uint MarkedUpByCutsPercent,
	Facet.TotalAmountsInfo TotalAmounts,
	Facet.ClassesInfo Classes,
	IReadOnlyCollection<CutWithPosition> Cuts,
	IReadOnlyCollection<string> Features)
{
	/// <summary>
	/// A facet known only by id, name and GTIN: no markup, amounts or classes.
	/// </summary>
	public static Facet FromIdName(Guid id, string name, string gtin, Localization localization) => new(
		id,
		name,
		gtin,
		localization,
		0,
		new TotalAmountsInfo(0, 0, 0),
		new ClassesInfo(null, null, null),
		ImmutableArray<CutWithPosition>.Empty,
		ImmutableArray<string>.Empty);

	/// <summary>
	/// Amounts over the last one, three and six months.
	/// </summary>
	public record TotalAmountsInfo(ulong TotalAmount1M, ulong TotalAmount3M, ulong TotalAmount6M);

	public record ClassesInfo(
		IdName ExpertlyAssigned,
		ExpertlyPredictedClassInfo ExpertlyPredicted,
		AutomaticClassInfo AutomaticPredicted);

	public record ExpertlyPredictedClassInfo(IdName First, IdName Second);

	public record AutomaticClassInfo(Guid Id, string Name, decimal DecisionValue);
}
