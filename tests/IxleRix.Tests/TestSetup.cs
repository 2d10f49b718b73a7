// The service pipe name is fixed and the forms share one display: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
