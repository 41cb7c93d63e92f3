// Stand-in for the outside package Itminus.Middlewares, which the registry doesn't serve:
// only the members this project calls.
using System.Threading.Tasks;

namespace Itminus.Middlewares
{
    /// <summary>
    /// Marks the context that flows through a middleware chain.
    /// </summary>
    public interface IWorkContext
    {
    }

    /// <summary>
    /// The rest of the chain, as seen by one middleware.
    /// </summary>
    public delegate Task WorkDelegate<TContext>(TContext context);

    public interface IWorkMiddleware<TContext>
    {
        Task InvokeAsync(TContext context, WorkDelegate<TContext> next);
    }
}
