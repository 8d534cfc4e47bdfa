/*
 * Returns name suggestions for a language and a piece of name text. It sends one paged query to
 * GetSuggestionsFromBq and wraps each returned string as an IdName whose Id and Name are both that
 * string. Page size ranges from 1 to 100, default 5.
 */
#nullable enable
using System.Collections.Immutable;
using MediatR;
using Platform.Products.FacetClassifier.Words.GetSuggestionsFromBq;
using Platform.Products.FacetClassifier.Words;
using Core.Contracts;
using Core.Extensions;

namespace Platform.Products.FacetClassifier.Words.GetSuggestions;

public record Query : IRequest<PageableReadOnlyCollection<IdName<string>>>, IPageableRequest
{
	public required string LanguageId { get; init; }
	public required string Name { get; init; }
	public uint Page { get; set; }
	public uint PageCount { get; set; }
	uint IPageableRequest.MinPageCount => 1;
	uint IPageableRequest.MaxPageCount => 100;
	uint IPageableRequest.DefaultPageCount => 5;
}

public sealed class QueryHandler : IRequestHandler<Query, PageableReadOnlyCollection<IdName<string>>>
{
	public QueryHandler(IMediator mediator) => _mediator = mediator;
	private readonly IMediator _mediator;

	public async Task<PageableReadOnlyCollection<IdName<string>>> Handle(Query request, CancellationToken cancellationToken)
	{
		var (pageNumber, pageCount) = request.As<IPageableRequest>().GetNormalizedValues();

		// Pages are zero-based: page 1 with 5 per page skips 5 suggestions and takes the next 5.
		var results = await _mediator.Send(new GetSuggestionsFromBq.Query(request.LanguageId, request.Name, pageNumber * pageCount, pageCount), cancellationToken);

		// No count query is sent, and TotalCount is set to the constant 100 whatever the number of
		// results.
		return new PageableReadOnlyCollection<IdName<string>>
			   {
				   Items = results.Select(f => new IdName<string> { Id = f, Name = f }).ToImmutableArray(),
				   TotalCount = 100
			   };
	}
}
