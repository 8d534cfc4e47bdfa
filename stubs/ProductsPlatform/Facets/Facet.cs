// Stand-in for the products platform's contracts: a facet and its localization.
namespace Platform.Products.Contracts.Facets;

public record Facet(Guid Id, string Name, string Gtin, Localization Localization);

public record Localization(string LocalityId, string LanguageId);
