/*
 * Validates a requested facet selection and turns it into a new pending storage entity. The
 * validator requires filters, checks that any given parent selection exists in the database, and
 * limits locality and language ids to 1–20 characters. ToStorageEntity then copies each filter by
 * id and builds the feature lists.
 */
using FluentValidation;
using System.Collections.Immutable;
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier.Storage;
using Platform.Products.FacetClassifier.Storage.FacetSelections;

namespace Platform.Products.FacetClassifier.FacetSelections.Changes;

public record Selection : FacetSelections.Selection<Core.Contracts.IdDto<string>, Core.Contracts.IdDto>
{
	/// <summary>
	/// Reads Filters without a null check, so it expects input that has passed the validator. Lists
	/// left null in the filters stay null here. Active features are the explicitly active ids
	/// joined with every id named in any features-query group, in first-seen order without
	/// duplicates: active [a] with groups [b] and [a, c] gives [a, b, c]. Discarded ids are copied
	/// unchanged and are not removed from Active.
	/// </summary>
	internal FacetClassifier.Storage.FacetSelections.Selection ToStorageEntity() => new()
	{
		Id = Guid.NewGuid(),
		UpdatedAt = DateTimeOffset.UtcNow,
		CreatedAt = DateTimeOffset.UtcNow,
		Status = Status.Pending,
		ParentId = this.ParentId,
		Definition = new Definition
		{
			Filters = new Definition.FiltersDefinition
			{
				FeaturesQuery = Filters.FeaturesQuery?.Select(fq => new QueryGroup
				{
					IsExcluded = fq.IsExcluded,
					Query = [.. fq.Query.Select(fqq => fqq.Id)],
				}).ToImmutableArray(),
				CutsQuery = Filters.CutsQuery?.Select(fq => new QueryGroup
				{
					IsExcluded = fq.IsExcluded,
					Query = [.. fq.Query.Select(fqq => fqq.Id)],
				}).ToImmutableArray(),
				WordsQuery = Filters.WordsQuery?.Select(fq => new QueryGroup
				{
					IsExcluded = fq.IsExcluded,
					Query = [.. fq.Query.Select(fqq => fqq.Id)],
				}).ToImmutableArray(),
				BrandIds = Filters.Brands?.Select(bid => bid.Id).ToImmutableArray(),
				ClassIds = Filters.Classes?.Select(c => c.Id).ToImmutableArray(),
				FacetIds = Filters.Facets?.Select(c => c.Id).ToImmutableArray(),
				FacetsMarkedUpByCutsPercentMoreThan = Filters.FacetsMarkedUpByCutsPercentMoreThan,
				FacetsClassificationStatus = Filters.FacetsClassificationStatus,
				FacetNamesContains = Filters.FacetNamesContains,
				ClassAutoclassificationProbabilitiesRange = Filters.ClassAutoclassificationProbabilitiesRange is null
					? null
					: new Definition.Range
					{
						Min = Filters.ClassAutoclassificationProbabilitiesRange.Min,
						Max = Filters.ClassAutoclassificationProbabilitiesRange.Max,
					},
				IncludeActiveFeatures = Filters.IncludeActiveFeatures,
				LanguageId = Filters.LanguageId,
				LocalityId = Filters.LocalityId,
			},
			Features = new Definition.FeaturesDefinition
			{
				Active = Features.Active.Select(f => f.Id).Union(Filters.FeaturesQuery?.SelectMany(fq => fq.Query).Select(fq => fq.Id) ?? []).Distinct().ToImmutableArray(),
				Discarded = Features.Discarded.Select(f => f.Id).ToImmutableArray(),
			}
		}
	};

	#region Validator

	internal sealed class Validator : AbstractValidator<Selection>
	{
		public Validator(FacetClassifierDbContext dbContext)
		{
			RuleFor(x => x.Filters)
				.NotNull()
				.WithMessage("missing");

			When(x => x.ParentId != null, () =>
			{
				// Each check runs an AnyAsync query against the FacetSelections table, so this
				// rule needs asynchronous validation. A parent id with no matching row fails with
				// notFound.
				RuleFor(x => x.ParentId)
					.MustAsync(async (parentId, ct) => await dbContext.FacetSelections
						.AnyAsync(fs => fs.Id == parentId, ct))
					.WithMessage("notFound");
			});

			// The null-conditional guard skips this rule when Filters is null; the Filters rule
			// already reports that case. An empty string fails as tooShort.
			When(x => x.Filters?.LocalityId is not null, () =>
			{
				RuleFor(x => x.Filters.LocalityId)
					.MinimumLength(1)
					.WithMessage("tooShort")
					.MaximumLength(20)
					.WithMessage("tooLong");
			});

			// Applies the same 1–20 character bounds to the language id.
			When(x => x.Filters?.LanguageId is not null, () =>
			{
				RuleFor(x => x.Filters.LanguageId)
					.MinimumLength(1)
					.WithMessage("tooShort")
					.MaximumLength(20)
					.WithMessage("tooLong");
			});
		}
	}

	#endregion
}
