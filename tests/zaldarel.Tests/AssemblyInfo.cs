// Some tests change the current directory or register serializers process-wide.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
