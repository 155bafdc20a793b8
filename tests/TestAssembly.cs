using Xunit;

// The parts keep process-wide state (MVVM Light's Messenger.Default, LogManager.Provider, DdsProvider,
// the speaker-information manager's settings): test collections run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
