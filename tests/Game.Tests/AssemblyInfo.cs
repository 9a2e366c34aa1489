// The engine stand-in's player loop and the GUI toolkit keep static state, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
