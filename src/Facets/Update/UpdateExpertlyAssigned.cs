/*
 * Updates a facet's expertly assigned class. The validator requires a non-empty facet id and, when
 * an expert class is given, a non-empty class id found in Classes. The handler then sends a
 * command carrying the facet id and class id. It reads the facet back through the page query to
 * derive its facet id from locality, language, name and Gtin. Last, it sends an audit command with
 * that id and the class id. Without an expert class, nothing beyond validation happens.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Platform.Products.FacetClassifier.FacetsMatching.Storage.WriteExpertlyAssigned;
using Platform.Products.FacetClassifier.Storage;

namespace Platform.Products.FacetClassifier.Facets.Update;
using FluentValidation;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;

public sealed class CommandHandler : AsyncRequestHandler<Contracts.Facets.Update.Command>
{
    private readonly FacetClassifierDbContext _dbContext;
    private readonly IMediator _mediator;

    public CommandHandler(
        IMediator mediator,
        FacetClassifierDbContext dbContext)
    {
        _mediator = mediator;
        _dbContext = dbContext;
    }

    protected override async Task Handle(Contracts.Facets.Update.Command request, CancellationToken cancellationToken)
    {
        await new CommandValidator(_dbContext)
            .ValidateAndThrowAsync(request, cancellationToken);

        if (request.Classes?.ExpertlyAssigned != null)
        {
            await _mediator.Send(
                new Command(
                    new[]
                    {
                        new Command.FacetClassInfo(
                            request.Id,
                            request.Classes?.ExpertlyAssigned?.Id)
                    }), cancellationToken);

            // Runs after the assignment command is awaited, so an exception there skips the audit.
            await SaveEntityChanges(request.Id, request.Classes?.ExpertlyAssigned?.Id);
        }
    }

    private async Task SaveEntityChanges(
        Guid facetIdLegacy,
        Guid? expertlyAssignedId)
    {
        // Reads the facet from regular storage, without dynamic markup, filtered to the single
        // legacy id.
        var facetQueryResult = await _mediator.Send(new Contracts.Facets.GetPage.Query
        {
            UseRegularStorage = true,
            UseDynamicMarkup = false,
            Ids = new[] { facetIdLegacy }
        });

        // Single throws unless the page holds exactly one facet, so an unknown id stops the audit
        // with an exception.
        var facet = facetQueryResult.Items.Single();
        // The audit is keyed by this derived id rather than by the legacy id the request carries.
        var id = Platform.Products.Contracts.FacetId.GetFacetId(facet.Localization.LocalityId, facet.Localization.LanguageId, facet.Name, facet.Gtin);
        await _mediator.Send(new EntityChangesAudit.ToBigQuery.ExpertClasses.Command(id, expertlyAssignedId));
    }
}

public sealed class CommandValidator : AbstractValidator<Contracts.Facets.Update.Command>
{
    public CommandValidator(FacetClassifierDbContext dbContext)
    {
        RuleFor(facet => facet.Id)
            .NotEmpty()
            .WithMessage("missing");

        When(
            facet => facet.Classes?.ExpertlyAssigned != null,
            () =>
            {
                // When an expertly assigned class is given, its id must be non-empty and match an
                // existing row in Classes.
                RuleFor(facet => facet.Classes!.ExpertlyAssigned.Id)
                    .NotEmpty()
                    .WithMessage("missing")
                    .MustAsync(
                        async (id, ct) => await dbContext.Classes
                            .AsQueryable()
                            .AnyAsync(@class =>
                                @class.Id == id, ct)
                    );
            });
    }
}
