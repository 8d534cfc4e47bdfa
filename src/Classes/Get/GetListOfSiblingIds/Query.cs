/*
 * Asks for the ids of classes sharing a parent with the given class.
 */
using MediatR;

using System.Collections.Generic;

namespace Platform.Products.FacetClassifier.Classes.Get.GetListOfSiblingIds;

public record Query(System.Guid ClassId) : IRequest<IReadOnlyCollection<System.Guid>>;
