/*
 * Declares the page row for legacy tags: the tag id, its name and its facets count.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Core.Contracts;
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier.Storage.Cassandra;

namespace Platform.Products.FacetClassifier.LegacyTags.GetPage;

public record ResultElement(
    Guid Id,
    string Name,
    long FacetsCount);
