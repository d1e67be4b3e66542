// Sessions clean up every copied-files receiver of the process, and the windows share one X
// clipboard: the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
