// The tests share the program's static state (EditionOption.Current, PsvConfig, the data
// dictionary) and the ports of the devices they play: one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
