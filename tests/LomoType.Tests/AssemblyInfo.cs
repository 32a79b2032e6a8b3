using Xunit;

// The tests share one display, one Clipboard and the UI thread: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
