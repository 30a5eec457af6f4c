// The library keeps its state in statics (automation, caches, console) and the program tests start
// processes that other tests would see by name, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
