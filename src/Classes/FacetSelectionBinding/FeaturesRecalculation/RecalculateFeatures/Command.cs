/*
 * Request to rebuild one class's stored feature list from the facet selections bound to it. It
 * carries only the class id and returns no value.
 */
using MediatR;
using Platform.Products.FacetClassifier.Classes.FacetSelectionBinding.FeaturesRecalculation.GetIntersectedFeaturesFromBq;
using Platform.Products.FacetClassifier.Storage;
using Platform.Products.FacetClassifier.Storage.FacetSelections;
using Platform.Products.FacetClassifier.Storage.Classes;
using Microsoft.EntityFrameworkCore;
using Core.Exceptions;

namespace Platform.Products.FacetClassifier.Classes.FacetSelectionBinding.FeaturesRecalculation.RecalculateFeatures;

public record Command(Guid ClassId) : IRequest;
