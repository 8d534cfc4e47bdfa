/*
 * Reduces each facet's up to three candidate classes (expertly assigned, first and second
 * predicted) so that no kept class appears in the parent chain of any of that facet's candidates.
 * Then, where a facet still has two or more distinct classes and exactly one of them has a brand,
 * it keeps only that branded class. Parent chains for every class are fetched up front in one
 * mediator query. Brand lookups are sent one query per facet that still has two or more distinct
 * classes. Facet order is kept from input to output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core.Extensions;
using MediatR;
using Platform.Products.FacetClassifier.Classes.Get.GetClassesWithBrands;
using Platform.Products.FacetClassifier.Classes.GetParentIdsChains;
using Platform.Products.FacetClassifier.Contracts.FacetsMatching.GetJoinedMarkupForFacets;
using ClassParentChain = Platform.Products.FacetClassifier.Classes.GetParentIdsChains.ResultElement;
using ClassWithBrand = Platform.Products.FacetClassifier.Classes.Get.GetClassesWithBrands.ResultElement;


namespace Platform.Products.FacetClassifier.FacetsMatching.GetResultingClassIdForFacets.GetFacetsWithNoParentClassIds;


public sealed class QueryHandler : IRequestHandler<Query, IReadOnlyCollection<ResultElement>>
{
  private readonly IMediator _mediator;


  public QueryHandler(IMediator mediator)
  {
    _mediator = mediator;
  }


  public async Task<IReadOnlyCollection<ResultElement>> Handle(Query request, CancellationToken cancellationToken)
  {
    // Collects the distinct class ids of all facets, so the parent chains come from one query
    // rather than one per facet.
    Guid[] classIds = request
      .FacetsWithClasses
        .Select(facetInfo => new List<Guid?>{ facetInfo.Classes.ExpertlyAssigned?.Id
                                            , facetInfo.Classes.ExpertlyPredicted?.First?.Id
                                            , facetInfo.Classes.ExpertlyPredicted?.Second?.Id})
        .Flatten()
        .Where(classId => classId.HasValue)
        .Select(classId => classId!.Value)
        .Distinct()
        .ToArray();
    IReadOnlyCollection<ClassParentChain> parentChains = await _mediator.Send(new Classes.GetParentIdsChains.Query(classIds), cancellationToken);
    // ToDictionary throws on a repeated ClassId, so the chain query must return at most one chain
    // per class.
    Dictionary<Guid, ClassParentChain> classesAllParentChains = parentChains.ToDictionary(x => x.ClassId, x => x);
    ResultElement[] result = request
      .FacetsWithClasses
      .Select(facetInfo =>
                {
                  Guid? expertlyAssignedId = facetInfo.Classes.ExpertlyAssigned?.Id;
                  Guid? firstPredictedId = facetInfo.Classes.ExpertlyPredicted?.First?.Id;
                  Guid? secondPredictedId = facetInfo.Classes.ExpertlyPredicted?.Second?.Id;

                  IEnumerable<Guid?> unchangedClassIds = new List<Guid?>{ expertlyAssignedId, firstPredictedId, secondPredictedId }
                                                         .Where(id => id.HasValue);
                  // The dictionary indexer throws KeyNotFoundException if the chain query returned
                  // no entry for one of these ids.
                  ClassParentChain[] allParentChains = unchangedClassIds
                                                       .Select(id => id!.Value)
                                                       .Distinct()
                                                       .Select(id => classesAllParentChains[id])
                                                       .ToArray();

                  // Each slot is tested against the chains of all this facet's classes. For
                  // example, assigned A with first predicted B, where B's chain contains A, gives
                  // assigned null and first B.
                  expertlyAssignedId = FilterByParentChains(expertlyAssignedId, allParentChains);
                  firstPredictedId = FilterByParentChains(firstPredictedId, allParentChains);
                  secondPredictedId = FilterByParentChains(secondPredictedId, allParentChains);

                  // If the first predicted id became null here, the constructor moves the second
                  // one up.
                  return new ResultElement(facetInfo.Id, expertlyAssignedId, firstPredictedId, secondPredictedId);
                })
      .ToArray();

    return await ResolveBrandConflict(result, cancellationToken);
  }


  /// <summary>
  /// Returns null when classId is null or is found in the ParentIdsChain of any given chain;
  /// otherwise returns classId unchanged.
  /// </summary>
  private static Guid? FilterByParentChains(Guid? classId, ICollection<ClassParentChain> chains)
  {
    if (classId == null)
    {
      return null;
    }

    bool isParentInSomeChain = chains.Any(other => other.ParentIdsChain.Contains(classId.Value));

    return isParentInSomeChain
        ? null
        : classId;
  }


  /// <summary>
  /// Runs after parent filtering, so it sees only the ids that survived it, and it adds results in
  /// input order.
  /// </summary>
  private async Task<IReadOnlyCollection<ResultElement>> ResolveBrandConflict(IEnumerable<ResultElement> source, CancellationToken cancellationToken)
  {
    LinkedList<ResultElement> result = new LinkedList<ResultElement>();

    foreach (ResultElement facetClasses in source)
    {
      IEnumerable<Guid?> presentClassIds = new List<Guid?>{ facetClasses.ExpertlyAssignedId
                                                          , facetClasses.ExpertlyPredictedFirstId
                                                          , facetClasses.ExpertlyPredictedSecondId}
                                           .Where(id => id.HasValue);

      Guid[] originClassesId = presentClassIds.Select(id => id!.Value)
                                              .Distinct()
                                              .ToArray();

      // With zero or one distinct class there is nothing to choose between, so no brand query is
      // sent.
      if (originClassesId.Length <= 1)
      {
        result.AddLast(facetClasses);
        continue;
      }

      ClassWithBrand[] brandedClasses = (await _mediator.Send(new Classes.Get.GetClassesWithBrands.Query(originClassesId), cancellationToken))
                                                    .Where(c => c.BrandId != null)
                                                    .ToArray();

      // If no class or more than one class carries a brand, the facet is left as it came in.
      if (brandedClasses.Length != 1)
      {
        result.AddLast(facetClasses);
        continue;
      }

      Guid brandClassId = brandedClasses.Single().Id;
      // Slots holding any other class become null. For example, assigned A and first B with only B
      // branded gives assigned null and first B; the constructor compacts the predicted pair
      // again.
      result.AddLast(new ResultElement(facetClasses.Id,
        expertlyAssignedId: (facetClasses.ExpertlyAssignedId == brandClassId) ? brandClassId : null,
        expertlyPredictedFirstId: (facetClasses.ExpertlyPredictedFirstId == brandClassId) ? brandClassId : null,
        expertlyPredictedSecondId: (facetClasses.ExpertlyPredictedSecondId == brandClassId) ? brandClassId : null));
    }


    return result;
  }
}
