/*
 * Request to create a feature from a language id and a name: the nested validator checks the raw
 * input, and ToStorageEntity turns it into a stored feature.
 */
using FluentValidation;
using MediatR;

namespace Platform.Products.FacetClassifier.Features.Create;

/// <seealso cref="CommandHandler"/>
public sealed record Command
    (
        string LanguageId,
        string Name
    )
    : IRequest<Key>
{
    /// <summary>
    ///     <see cref="Command" /> validator
    /// </summary>
    /// <seealso cref="AbstractValidator{T}" />
    public sealed class Validator : AbstractValidator<Command>
    {
        /// <summary>
        /// </summary>
        public Validator()
        {
            // Length limits apply to the untrimmed input, so a 98-character language id padded
            // with three spaces fails at 101.
            RuleFor(x => x.LanguageId)
                .NotNull()
                .NotEmpty().WithMessage("missing")
                .MaximumLength(20).WithMessage("tooLong");

            RuleFor(x => x.Name)
                .NotNull()
                .NotEmpty().WithMessage("missing")
                .MaximumLength(100).WithMessage("tooLong");
        }
    }

    /// <summary>
    /// The stored Id is the trimmed, lowercased Name, so " Red " and "red" produce the same key.
    /// </summary>
    internal Storage.Features.Feature ToStorageEntity() =>
        new()
        {
            LanguageId = LanguageId
               .Trim()
               .ToLowerInvariant(),
            Id = Name
               .Trim()
               .ToLowerInvariant()
        };
}
