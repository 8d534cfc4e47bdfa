/*
 * Defines the request to create a cut: its language, name and feature ids, with validation rules
 * and a mapping to the stored cut and its cut-feature rows. The handler runs the Validator before
 * ToStorageEntity, so the mapping only sees inputs that passed these rules.
 */
using FluentValidation;
using Core.Contracts;
using MediatR;
using Platform.Products.FacetClassifier.Storage.CutFeatures;

namespace Platform.Products.FacetClassifier.Cuts.Create;

public record Command(string LanguageId, string Name, IReadOnlyCollection<IdDto<string>> Features) : IRequest<Key>
{
    public sealed class Validator : AbstractValidator<Command>
    {
        public Validator()
        {
            // Failures report short codes ("missing", "tooLong", "invalid") instead of sentences.
            RuleFor(x => x.LanguageId).NotNull().NotEmpty().WithMessage("missing").MaximumLength(20).WithMessage("tooLong");
            RuleFor(x => x.Name).NotNull().NotEmpty().WithMessage("missing").MaximumLength(100).WithMessage("tooLong");
            RuleFor(x => x.Features).NotNull().NotEmpty().WithMessage("missing");
            RuleForEach(x => x.Features).NotNull().NotEmpty().WithMessage("invalid")
                .Must(x => x is null || x.Id?.Length <= 100).WithMessage("tooLong");
        }
    }
    /// <summary>
    /// Every key part is trimmed and lowercased, and Name becomes the cut Id, so " Color " and
    /// "color" map to the same key "color".
    /// </summary>
    internal Storage.Cuts.Cut ToStorageEntity()
    {
        return new ()
        {
            LanguageId = LanguageId.Trim().ToLowerInvariant(),
            Id = Name.Trim().ToLowerInvariant(),
            CutFeatures = Features.Select(x => new CutFeature
            {
                LanguageId = LanguageId.Trim().ToLowerInvariant(),
                CutId = Name.Trim().ToLowerInvariant(),
                FeatureId = x.Id.Trim().ToLowerInvariant()
            }).ToList()
        };
    }
}
