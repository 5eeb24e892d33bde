using Xunit;

// The engine stand-in's state (objects, scenes, time) is one per process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
