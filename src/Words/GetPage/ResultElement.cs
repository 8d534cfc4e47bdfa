/*
 * Declares the page row for words: a string id, the name, a facets count and an IsExactFeature
 * flag.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Core.Extensions;
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier.Storage.Cassandra;

namespace Platform.Products.FacetClassifier.Words.GetPage;

public record ResultElement(
    string Id,
    string Name,
    long FacetsCount,
    bool IsExactFeature);
