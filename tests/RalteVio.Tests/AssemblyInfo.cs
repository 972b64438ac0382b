// The services read their settings from the user's folders (XDG_CONFIG_HOME here), which tests
// point at their own temporary folders: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
