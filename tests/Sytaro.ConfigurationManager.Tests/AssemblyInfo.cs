using Xunit;

// The tests share machine state (the certificate stores, the server's folders, Splat's locator,
// NLog's configuration), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
