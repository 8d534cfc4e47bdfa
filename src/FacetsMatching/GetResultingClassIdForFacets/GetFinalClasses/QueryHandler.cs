/*
 * Picks at most one class for each facet from its expert-assigned and predicted ids. It then
 * fetches the parent chains of all chosen classes in a single mediator request. Finally it joins
 * those chains back by class id, so each facet's result carries its class and that class's parent
 * chain, or no class at all.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core.Extensions;
using MediatR;
using Platform.Products.FacetClassifier.Contracts.FacetsMatching.GetResultingClassIdForFacets;

namespace Platform.Products.FacetClassifier.FacetsMatching.GetResultingClassIdForFacets.GetFinalClasses
{
    public sealed class QueryHandler : IRequestHandler<Query, IReadOnlyCollection<ResultElement>>
    {
        private readonly IMediator _mediator;


        public QueryHandler(IMediator mediator)
        {
            _mediator = mediator;
        }


        public async Task<IReadOnlyCollection<ResultElement>> Handle(Query request, CancellationToken cancellationToken)
        {
            var facetsWithSelectedClass = request.FacetsWithClasses
                .Select(facetInfo =>
                {
                    Guid? classId = null;
                    if (facetInfo.ExpertlyAssignedId.HasValue)
                    {
                        // An assigned id is kept only if no first prediction disagrees with it;
                        // for example, assigned A with first prediction B gives no class.
                        if (!facetInfo.ExpertlyPredictedFirstId.HasValue || facetInfo.ExpertlyPredictedFirstId.Value == facetInfo.ExpertlyAssignedId.Value)
                        {
                            // A second prediction leaves the facet without a class in either
                            // branch.
                            if (!facetInfo.ExpertlyPredictedSecondId.HasValue)
                            {
                                classId = facetInfo.ExpertlyAssignedId.Value;
                            }
                        }
                    }
                    else
                    {
                        if (!facetInfo.ExpertlyPredictedSecondId.HasValue)
                        {
                            // Without an assigned id, the first prediction is taken as it is, so
                            // the class stays null when that prediction is absent too.
                            classId = facetInfo.ExpertlyPredictedFirstId;
                        }
                    }

                    return (facetInfo.Id, classId);
                })
                .ToImmutableArray();


            // Distinct ids mean the parent-chain request holds each class once, even when many
            // facets share it.
            var selectedClassIds = facetsWithSelectedClass
                .Where(facet => facet.classId != null)
                .Select(facet => facet.classId!.Value)
                .Distinct()
                .ToImmutableArray();

            var parentIdsChains = await _mediator.Send(
                    new Classes.GetParentIdsChains.Query(selectedClassIds),
                    cancellationToken
                );


            // The join on class id pairs each facet with its class's chain. ClassInfo is built
            // only for facets that have a class, and the filter keeps only rows with a non-default
            // facet Id.
            return facetsWithSelectedClass.FullOuterJoin(
                    parentIdsChains,
                    facet => facet.classId,
                    parentChain => parentChain?.ClassId,
                    (facet, parentChain, _) => new ResultElement(
                        facet.Id,
                        facet.classId is not null
                            ? new ResultElement.ClassInfo(facet.classId.Value, parentChain!.ParentIdsChain)
                            : null
                    )
                )
                .Where(facet => facet.Id != default)
                .ToImmutableArray();
        }
    }
}
