using Xunit;

// The test classes share process-wide state: the program's App.config settings (the stand-in's addresses),
// the SQLite data folder and the certificates trusted for this user. They run one class at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
