/*
 * Job that recalculates FacetsCount for all classes. The handler streams class ids with their
 * counts from a query and sends them to an update command in batches of 5000. It adds up the rows
 * each batch reports as updated and logs the total at the end.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Core.AsyncEnumerableExtensions;
using Core.Job;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Platform.Products.FacetClassifier.Classes.FacetsCountRecalculationJob;

public record Class(Guid ClassId, long FacetsCount);

public class Job : IJob;

public class JobHandler : IJobHandler<Job>
{
    private readonly IMediator _mediator;
    private readonly ILogger _logger;

    public JobHandler(IMediator mediator, ILogger<JobHandler> logger)
    {
        _mediator = mediator;
        _logger = logger;
    }

    public async Task Handle(CancellationToken cancellationToken)
    {
        var classesAsyncEnumerable = await _mediator.Send(new GetClassesFacetsCount.Query(), cancellationToken);

        var rowUpdated = 0;
        // Batching keeps each update command to at most 5000 classes, so a run over 12000 classes
        // sends three commands.
        await foreach (var batch in classesAsyncEnumerable.BatchAsync(5000, cancellationToken))
        {
            rowUpdated += await _mediator.Send(new UpdateClassesFacetsCount.Command(batch), cancellationToken);
        }

        _logger.LogInformation($"Classes facets count update done. Count: {rowUpdated}");
    }
}
