/*
 * Writes a batch of automatic class predictions to storage after checking them against the
 * database. The handler builds the validator itself with its own db context, and the validator
 * must run first. If any predicted class id is missing, ValidateAndThrowAsync throws and nothing
 * is written. Each prediction is then mapped field by field onto the storage type.
 */
using FluentValidation;
using MediatR;
using Platform.Products.FacetClassifier.Storage;
using Platform.Products.FacetClassifier.Storage.Cassandra.ClassInfos;

namespace Platform.Products.FacetClassifier.FacetsMatching.Storage.WriteAutomaticPredictions;

public sealed class CommandHandler : AsyncRequestHandler<Command>
{
    private readonly FacetClassifierDbContext _dbContext;
    private readonly IStorage _storage;

    public CommandHandler(
        FacetClassifierDbContext dbContext,
        IStorage storage)
    {
        _dbContext = dbContext;
        _storage = storage;
    }

    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        await new Command.Validator(_dbContext).ValidateAndThrowAsync(request, cancellationToken);

        // The projection is lazy; it is enumerated by the storage write, not here.
        var cassandraPredictions = request.Predictions
            .Select(x => new Platform.Products.FacetClassifier.Storage.Cassandra.ClassInfos.AutomaticClassPrediction(
                x.FacetId,
                x.AutomaticClassId,
                x.DecisionValue));

        await _storage.WriteAutomaticClassesPrediction(cassandraPredictions);
    }
}
