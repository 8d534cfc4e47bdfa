// Stand-in for the maker's Core.Job library: a job and the handler the runner calls for it.
namespace Core.Job;

/// <summary>Names a job; its handler does the work.</summary>
public interface IJob;

public interface IJobHandler<TJob> where TJob : IJob
{
	Task Handle(CancellationToken cancellationToken);
}
