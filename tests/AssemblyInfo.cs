// Tests change the process's working folder (the program reads its databases from there), so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
