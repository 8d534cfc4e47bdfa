/*
 * Pairs an id with an optional parent id as a hierarchy link.
 */
using System;

namespace Platform.Products.FacetClassifier.Classes.EntityChanges;

internal record HierarchyNode(Guid Id, Guid? ParentId);
