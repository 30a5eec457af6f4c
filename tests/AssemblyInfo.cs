// The library keeps its state in statics (automation, caches, console), so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
