using DemonsSouls.Launcher;
using Xunit;
public class SmokeTest { [Fact] public void Full() => Assert.Equal("/a", Installation.Full("/a/")); }
