using Xunit;

namespace ForgeReplay.Tests;

// Tests that touch static state (Plugin, Paths, ReplayLibrary caches, Session) run one at a time.
[CollectionDefinition("Static", DisableParallelization = true)]
public class StaticCollection { }
