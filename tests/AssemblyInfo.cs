using Xunit;

// The simulated devices plug into one driver list, and the scale's packet size is global.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
