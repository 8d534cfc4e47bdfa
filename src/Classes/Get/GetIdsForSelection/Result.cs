/*
 * Per-class facet counts keyed by class id, split into expert and automatic.
 */
using System.Collections.Generic;

namespace Platform.Products.FacetClassifier.Classes.Get.GetIdsForSelection;

public record Result(
    IDictionary<System.Guid, long> ExpertClasses,
    IDictionary<System.Guid, long> AutomaticClasses
);
