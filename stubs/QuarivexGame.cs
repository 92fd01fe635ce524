// Stand-in for the game, a host program that is not rebuilt here. It writes the arguments it
// was started with to "arguments.txt" beside itself and exits, so a relaunch by the updater
// can be seen.
using System;
using System.IO;

public static class QuarivexGame {
    public static void Main(string[] args) {
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "arguments.txt"), String.Join(" ", args));
    }
}
