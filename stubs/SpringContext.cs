// Stand-in for Spring.NET, which no registry serves here: only the root application
// context that EntryPoint asks ContextRegistry for.
namespace Spring.Context
{
    public interface IApplicationContext
    {
    }
}

namespace Spring.Context.Support
{
    public static class ContextRegistry
    {
        private static readonly IApplicationContext s_root = new RootContext();

        /// <summary>Returns the one root context, the same object on every call.</summary>
        public static IApplicationContext GetContext()
        {
            return s_root;
        }

        private class RootContext : IApplicationContext
        {
        }
    }
}
