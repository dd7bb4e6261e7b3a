namespace App.Tests;

/// <summary>
/// Tests that set process-wide statics (media root, embedded fonts, autosave sequence) or write
/// under the shared app-data folder run one at a time, so none sees another's state.
/// </summary>
[CollectionDefinition("GlobalState", DisableParallelization = true)]
public sealed class GlobalStateCollection { }
