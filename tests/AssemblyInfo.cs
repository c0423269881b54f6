using Xunit;

// The engine keeps its units and players in static storage, and X11 and GL calls are not
// thread-safe: the tests run one at a time.
[assembly: CollectionBehavior( DisableTestParallelization = true )]
