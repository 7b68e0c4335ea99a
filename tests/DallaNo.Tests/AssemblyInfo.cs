// Several tests replace the shared IoC and Settings: they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
