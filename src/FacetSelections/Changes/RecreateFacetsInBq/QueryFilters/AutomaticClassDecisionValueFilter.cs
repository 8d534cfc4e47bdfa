/*
 * Adds an optional bounds check on automatic_class_decision_value to the shared where-clause
 * builder. It uses the same trailing " and " convention as the other filters.
 */
using System.Text;
using Google.Cloud.BigQuery.V2;
using static Platform.Products.FacetClassifier.Storage.FacetSelections.Definition;

using Range = Platform.Products.FacetClassifier.Storage.FacetSelections.Definition.Range;

namespace Platform.Products.FacetClassifier.FacetSelections.Changes.RecreateFacetsInBq.QueryFilters;

public sealed class AutomaticClassDecisionValueFilter
{
    private readonly StringBuilder _queryBuilder;
    private readonly Range _range;

    public AutomaticClassDecisionValueFilter(StringBuilder queryBuilder, Range range)
    {
        _queryBuilder = queryBuilder;
        _range = range;
    }

    /// <summary>
    /// Nothing is appended when the range is null or both bounds are null. With Min 0.5 only, it
    /// appends "(automatic_class_decision_value IS NOT NULL and automatic_class_decision_value
    /// &gt;= 0.5) and ".
    /// </summary>
    public void AddFilter()
    {
        if (_range is null or {Min: null, Max: null})
        {
            return;
        }
        
        _queryBuilder.Append("(automatic_class_decision_value IS NOT NULL and ");
            
        if (_range.Min != null)
        {
            _queryBuilder
                .Append($"automatic_class_decision_value >= {GetBqNumber(_range.Min.Value)} and ");
        }

        if (_range.Max != null)
        {
            _queryBuilder
                .Append($"automatic_class_decision_value <= {GetBqNumber(_range.Max.Value)} and ");
        }
            
        // At least one bound is set at this point, so the five characters removed are that bound's
        // " and ".
        _queryBuilder.RemoveLast(5);
        _queryBuilder.Append(") and ");
    }

    private string GetBqNumber(decimal value)
    {
        // Formatted through BigQueryNumeric, which throws rather than rounding a decimal that does
        // not fit the NUMERIC type.
        return BigQueryNumeric.FromDecimal(value, LossOfPrecisionHandling.Throw).ToString();
    }
}
