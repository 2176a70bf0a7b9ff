using Xunit;

// The commands share the toolkit factory's current CAD document and other process-wide state, so the
// test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
