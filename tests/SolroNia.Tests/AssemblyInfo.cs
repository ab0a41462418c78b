// Each test starts its own device and service: one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
