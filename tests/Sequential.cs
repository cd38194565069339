using Xunit;

// The engine stand-in, the string table, the environment (XDG_DATA_HOME) and the loopback ports are
// process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
