using Core.Contracts;

namespace Platform.Products.FacetClassifier.Contracts.Classes.Get;

/// <summary>
/// A class as callers get it. Children carries the count of child classes; its items are empty.
/// </summary>
public record Class(
	Guid Id,
	DateTimeOffset CreatedAt,
	DateTimeOffset UpdatedAt,
	string Name,
	string LocalityId,
	IdName Parent,
	IReadOnlyCollection<IdName<string>> Features,
	IdName Brand,
	PageableReadOnlyCollection<Class> Children,
	uint FacetsCount);
