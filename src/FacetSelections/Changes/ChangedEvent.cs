/*
 * MediatR notification carrying a facet selection id and its prior definition, which may be null.
 */
using System;
using MediatR;
using FacetSelection = Platform.Products.FacetClassifier.Storage.FacetSelections.Definition;

namespace Platform.Products.FacetClassifier.FacetSelections.Changes;

public record ChangedEvent(
    Guid Id,
    FacetSelection? Previous
) : INotification;
