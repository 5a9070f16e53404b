// Stand-in for the Unity player: runs the app's [RuntimeInitializeOnLoadMethod] methods, then the frame loop
// at 60 frames per second until Application.Quit, or for the number of frames given as the first argument.
using System;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

int frames = args.Length > 0 ? int.Parse(args[0]) : -1;
StandIn.Boot(typeof(Nodegram.NodegramMain).Assembly);
var clock = Stopwatch.StartNew();
for (int i = 0; (frames < 0 || i < frames) && !StandIn.QuitRequested; i++)
{
    StandIn.Step();
    int wait = (int)((i + 1) * StandIn.FrameTime * 1000 - clock.ElapsedMilliseconds);
    if (wait > 0) Thread.Sleep(wait);
}
Console.WriteLine(StandIn.QuitRequested ? "Player: Application.Quit" : $"Player: ran {frames} frames");
