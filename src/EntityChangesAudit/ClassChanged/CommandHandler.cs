/*
 * Turns a change to a class's facet-search definition into per-value audit records and sends them
 * through the mediator as four commands: features, cuts, words and GTINs, in that order, each
 * awaited before the next. For an Update with an old definition, the three query kinds are checked
 * together first. If any kind gained or lost a group, or any pair of groups at the same position
 * shares no value, all three kinds report the union of old and new values as Update. Otherwise
 * each kind is diffed group by group into Add and Delete records, except where a flag change
 * forces a full report. The helpers are static, and the mediator is the only state.
 */
using MediatR;
using Platform.Products.FacetClassifier.Contracts;
using Platform.Products.FacetClassifier.EntityChangesAudit.ToBigQuery.Cuts;
using Platform.Products.FacetClassifier.EntityChangesAudit.ToBigQuery.Features;
using Platform.Products.FacetClassifier.EntityChangesAudit.ToBigQuery.Gtins;
using Platform.Products.FacetClassifier.EntityChangesAudit.ToBigQuery.Words;

namespace Platform.Products.FacetClassifier.EntityChangesAudit.ClassChanged;

using Cuts = Platform.Products.FacetClassifier.EntityChangesAudit.ToBigQuery.Cuts;
using Features = Platform.Products.FacetClassifier.EntityChangesAudit.ToBigQuery.Features;
using Gtins = Platform.Products.FacetClassifier.EntityChangesAudit.ToBigQuery.Gtins;
using Words = Platform.Products.FacetClassifier.EntityChangesAudit.ToBigQuery.Words;

public sealed class CommandHandler : AsyncRequestHandler<Command>
{
    private readonly IMediator _mediator;

    public CommandHandler(IMediator mediator)
    {
        _mediator = mediator;
    }

    /// <summary>
    /// An Update reports only what differs between the old and new definition. Any other change
    /// type, and an Update with no old definition, reports every value of the new definition,
    /// tagged with that change type.
    /// </summary>
    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        if (request.ChangeType == ChangeType.Update && request.OldDefinition is not null)
        {
            // Groups are compared by position, so once one kind's group layout has changed, a
            // per-group diff would pair unrelated groups; every value from either side is reported
            // instead.
            if (IsAnyQueryGroupAddedOrDeleted(request.OldDefinition, request.NewDefinition))
            {
                var featuresChanges = GetOldWithNew(request.OldDefinition.FeaturesQuery, request.NewDefinition.FeaturesQuery);
                var cutsChanges = GetOldWithNew(request.OldDefinition.CutsQuery, request.NewDefinition.CutsQuery);
                var wordsChanges = GetOldWithNew(request.OldDefinition.WordsQuery, request.NewDefinition.WordsQuery);

                await _mediator.Send(new Features.Command(request.ClassId, request.LanguageId, featuresChanges));
                await _mediator.Send(new Cuts.Command(request.ClassId, request.LanguageId, cutsChanges));
                await _mediator.Send(new Words.Command(request.ClassId, request.LanguageId, wordsChanges));
            }
            else
            {
                // A changed IsExactFeatures flag reports every old and new feature as Update, even
                // when the lists are identical.
                var featuresChanges = request.OldDefinition.IsExactFeatures == request.NewDefinition.IsExactFeatures
                    ? GetChanges(request.OldDefinition.FeaturesQuery, request.NewDefinition.FeaturesQuery)
                    : GetOldWithNew(request.OldDefinition.FeaturesQuery, request.NewDefinition.FeaturesQuery);
                var cutsChanges = GetChanges(request.OldDefinition.CutsQuery, request.NewDefinition.CutsQuery);
                var wordsChanges = GetChanges(request.OldDefinition.WordsQuery, request.NewDefinition.WordsQuery);

                await _mediator.Send(new Features.Command(request.ClassId, request.LanguageId, featuresChanges));
                await _mediator.Send(new Cuts.Command(request.ClassId, request.LanguageId, cutsChanges));
                await _mediator.Send(new Words.Command(request.ClassId, request.LanguageId, wordsChanges));
            }

            // Toggling GtinsOnlyIfFacetHasOne reports every GTIN from either side as Update;
            // otherwise the change is a plain set diff, e.g. old {A,B} and new {B,C} gives Add C
            // and Delete A.
            var gtinsChanges = request.OldDefinition.GtinsOnlyIfFacetHasOne != request.NewDefinition.GtinsOnlyIfFacetHasOne
                ? request.OldDefinition.Gtins.Concat(request.NewDefinition.Gtins).Distinct().Select(x => new ChangedValue(x, ChangeType.Update)).ToArray()
                : GetChanges(request.OldDefinition.Gtins, request.NewDefinition.Gtins);

            await _mediator.Send(new Gtins.Command(request.ClassId, request.LanguageId, gtinsChanges));
        }
        else
        {
            // Values from all groups are flattened and deduplicated and tagged with the request's
            // change type; group exclusion flags play no part here.
            await _mediator.Send(new Features.Command(request.ClassId, request.LanguageId,
                ConvertQueryGroups(request.NewDefinition.FeaturesQuery, request.ChangeType)));

            await _mediator.Send(new Cuts.Command(request.ClassId, request.LanguageId,
                ConvertQueryGroups(request.NewDefinition.CutsQuery, request.ChangeType)));

            await _mediator.Send(new Words.Command(request.ClassId, request.LanguageId,
                ConvertQueryGroups(request.NewDefinition.WordsQuery, request.ChangeType)));

            await _mediator.Send(new Gtins.Command(request.ClassId, request.LanguageId,
                request.NewDefinition.Gtins.Select(x => new ChangedValue(x, request.ChangeType)).ToArray()));
        }
    }

    /// <summary>
    /// Stops at the first query kind found to have a changed layout.
    /// </summary>
    private static bool IsAnyQueryGroupAddedOrDeleted(ClassFacetSearches.Definition oldDefinition,
        ClassFacetSearches.Definition newDefinition)
    {
        if (IsAnyQueryGroupAddedOrDeleted(oldDefinition.FeaturesQuery, newDefinition.FeaturesQuery))
            return true;
        
        if (IsAnyQueryGroupAddedOrDeleted(oldDefinition.CutsQuery, newDefinition.CutsQuery))
            return true;

        if (IsAnyQueryGroupAddedOrDeleted(oldDefinition.WordsQuery, newDefinition.WordsQuery))
            return true;

        return false;
    }

    private static bool IsAnyQueryGroupAddedOrDeleted(
        IReadOnlyCollection<QueryGroup<string>> oldQueryGroups,
        IReadOnlyCollection<QueryGroup<string>> newQueryGroups)
    {
        // A different group count counts as a group added or deleted.
        if (oldQueryGroups.Count != newQueryGroups.Count)
            return true;

        // A pair counts as replaced when at least one side has values and the two share none, with
        // a null Query treated as empty: old [a,b] against new [c] is replaced, against new [b,c]
        // it is not, and old [a] against new [] is replaced.
        return newQueryGroups
            .Zip(oldQueryGroups, (@new, old) =>
            {
                var newGroup = @new.Query ?? Array.Empty<string>();
                var oldGroup = old.Query ?? Array.Empty<string>();

                if (newGroup.Count == 0 && oldGroup.Count == 0)
                    return false;

                return !newGroup.Intersect(oldGroup).Any();
            })
            .ToArray()
            .Any(isGroupReplaced => isGroupReplaced);
    }

    private static IReadOnlyCollection<ChangedValue> GetOldWithNew(IReadOnlyCollection<QueryGroup<string>> oldQueryGroups,
        IReadOnlyCollection<QueryGroup<string>> newQueryGroups)
    {
        // Old values come first, then new ones, and duplicates across both sides collapse to one
        // Update record.
        return oldQueryGroups
            .Where(x => x.Query != null)
            .SelectMany(x => x.Query!)
            .Concat(newQueryGroups
                .Where(x => x.Query != null)
                .SelectMany(x => x.Query!))
            .Distinct()
            .Select(x => new ChangedValue(x, ChangeType.Update))
            .ToArray();
    }

    private static IReadOnlyCollection<ChangedValue> ConvertQueryGroups(IReadOnlyCollection<QueryGroup<string>> queryGroups,
        ChangeType changeType) => queryGroups
        .Where(x => x.Query != null)
        .SelectMany(x => x.Query!)
        .Distinct()
        .Select(x => new ChangedValue(x, changeType))
        .ToArray();

    private static IReadOnlyCollection<ChangedValue> GetChanges(IReadOnlyCollection<QueryGroup<string>> oldValue,
        IReadOnlyCollection<QueryGroup<string>> newValue)
    {
        // When one side has no groups, every value on the other side becomes an Add or a Delete;
        // when both are empty, the code below returns nothing.
        if (oldValue.Count == 0 && newValue.Count > 0)
            return ConvertQueryGroups(newValue, ChangeType.Add);

        if (oldValue.Count > 0 && newValue.Count == 0)
            return ConvertQueryGroups(oldValue, ChangeType.Delete);

        // Zip stops at the shorter list, so groupsChanged has one entry per paired position; the
        // two loops below pick up groups beyond that range.
        var groupsChanged = newValue
            .Zip(oldValue, (@new, old) =>
            {
                return GetChanges(old, @new);
            })
            .ToArray();

        // Exclusion flips produce only Add records, so their values all land in added.
        var added = groupsChanged
            .SelectMany(x => x)
            .Where(x => x.ChangeType == ChangeType.Add)
            .Select(x => x.Value)
            .ToList();

        var removed = groupsChanged
            .SelectMany(x => x)
            .Where(x => x.ChangeType == ChangeType.Delete)
            .Select(x => x.Value)
            .ToList();

        int index = 0;

        // Old groups past the paired range have all their values counted as removed.
        foreach (var old in oldValue)
        {
            if (index >= groupsChanged.Length && old.Query != null)
            {
                removed.AddRange(old.Query);
            }
            
            index++;
        }

        index = 0;

        foreach (var @new in newValue)
        {
            if (index >= groupsChanged.Length && @new.Query != null)
            {
                added.AddRange(@new.Query);
            }
            
            index++;
        }

        // Deduplication is per list, so a value that moves between groups appears as both an Add
        // and a Delete, e.g. old [[x,a],[b]] against new [[a],[x,b]] gives Add x and Delete x.
        // Adds are listed before deletes.
        var addedChanges = added
            .Distinct()
            .Select(x => new ChangedValue(x, ChangeType.Add));

        var removedChanges = removed
            .Distinct()
            .Select(x => new ChangedValue(x, ChangeType.Delete));

        return addedChanges.Concat(removedChanges).ToArray();
    }

    private static IReadOnlyCollection<ChangedValue> GetChanges(QueryGroup<string> oldValue, QueryGroup<string> newValue)
    {
        // A null IsExcluded counts as not excluded.
        var isOldGroupExcluded = oldValue.IsExcluded.GetValueOrDefault(false);
        var isNewGroupExcluded = newValue.IsExcluded.GetValueOrDefault(false);

        if (isOldGroupExcluded == isNewGroupExcluded)
        {
            return GetChanges(
                oldValue.Query ?? Array.Empty<string>(),
                newValue.Query ?? Array.Empty<string>());
        }

        // When the exclusion flag flips, every value on either side is reported as Add, e.g.
        // excluded [a] against included [a,b] gives Add a and Add b.
        var values = (oldValue.Query ?? Array.Empty<string>())
            .Concat(newValue.Query ?? Array.Empty<string>())
            .Distinct()
            .ToArray();

        return values.Select(x => new ChangedValue(x, ChangeType.Add)).ToArray();
    }

    private static IReadOnlyCollection<ChangedValue> GetChanges(IReadOnlyCollection<string> oldValues,
        IReadOnlyCollection<string> newValues)
    {
        // A set difference in both directions with duplicates dropped, e.g. old [a,b,b] and new
        // [b,c] gives Add c then Delete a.
        var added = newValues
            .Where(newValue => !oldValues.Contains(newValue))
            .Distinct()
            .ToArray();

        var removed = oldValues
            .Where(oldValue => !newValues.Contains(oldValue))
            .Distinct()
            .ToArray();

        return added
            .Select(x => new ChangedValue(x, ChangeType.Add))
            .Concat(removed.Select(x => new ChangedValue(x, ChangeType.Delete)))
            .ToArray();
    }
}
