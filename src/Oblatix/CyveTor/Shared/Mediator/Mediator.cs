namespace Oblatix.CyveTor.Shared.Mediator;

public interface IRequest<TResponse>
{
}

public interface IRequestHandler<in TRequest, TResponse> where TRequest : IRequest<TResponse>
{
    Task<TResponse> Handle(TRequest request, CancellationToken cancellationToken);
}

/// <summary>
/// The response of a request that answers nothing.
/// </summary>
public readonly struct Unit
{
    public static readonly Unit Value = new();
}
