/*
 * One cut node for the inheritance pass, holding its id, its own features and its mutable child
 * links.
 */
namespace Platform.Products.FacetClassifier.Cuts.FeatureInheritance.UpdateInheritedFeaturesForLanguage;

internal record CutWithInheritance(string Cut, IReadOnlyCollection<string> Features,
    ICollection<CutWithInheritance> Children,
    ICollection<string> InheritedFeatures){
        /// <summary>
        /// Gives each node its own empty lists.
        /// </summary>
        public CutWithInheritance(string cut, IReadOnlyCollection<string> features) : this(cut, features, new List<CutWithInheritance>(),
        new List<string>())
    {
    }
}
