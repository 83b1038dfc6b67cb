using Xunit;

// libgdiplus reads fonts through fontconfig, which is not thread-safe under Mono: test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
