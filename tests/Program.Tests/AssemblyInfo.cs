using Xunit;

// Tests that make frmMain share its static instance and the settings file, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
