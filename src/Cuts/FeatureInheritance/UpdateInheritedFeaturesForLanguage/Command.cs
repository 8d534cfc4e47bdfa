/*
 * MediatR request that carries only a language id and expects no response value.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier.Storage;
using Platform.Products.FacetClassifier.Storage.CutFeatures;
using Platform.Products.FacetClassifier.Storage.Features;

namespace Platform.Products.FacetClassifier.Cuts.FeatureInheritance.UpdateInheritedFeaturesForLanguage;

public record Command(
    string LanguageId)
    : IRequest;
