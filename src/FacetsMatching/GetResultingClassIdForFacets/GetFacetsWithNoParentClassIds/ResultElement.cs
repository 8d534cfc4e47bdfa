/*
 * Holds one facet's id and its remaining class ids, with the constructor keeping the predicted
 * pair packed to the front.
 */
using System;


namespace Platform.Products.FacetClassifier.FacetsMatching.GetResultingClassIdForFacets.GetFacetsWithNoParentClassIds;


public record ResultElement
{
  public Guid                    Id                                                { get; init; }

  public Guid?                   ExpertlyAssignedId                                { get; init; }

  public Guid?                   ExpertlyPredictedFirstId                          { get; init; }

  public Guid?                   ExpertlyPredictedSecondId                         { get; init; }


  public ResultElement(Guid id, Guid? expertlyAssignedId, Guid? expertlyPredictedFirstId, Guid? expertlyPredictedSecondId)
  {
    Id                       = id;
    ExpertlyAssignedId       = expertlyAssignedId;
    // For example, first null and second C gives first C and second null, so a second predicted id
    // never sits behind an empty first. A `with` expression or object initializer does not run
    // this constructor.
    ExpertlyPredictedFirstId = expertlyPredictedFirstId ?? expertlyPredictedSecondId;
    ExpertlyPredictedSecondId= expertlyPredictedFirstId == null
                             ? null
                             : expertlyPredictedSecondId;
  }
}
