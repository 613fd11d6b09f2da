// The tests share the one connector.json, books.db and logs folder beside the test assembly
// (Config.BaseDirectory), so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
