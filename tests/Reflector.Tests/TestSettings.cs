// The tests share WinForms' message loop, Application.Idle and static registries: one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
