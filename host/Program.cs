// The start of the program without Unity: loads the scene, runs the frame loop until the program quits, and feeds it standard input.
using System;
using UnityEngine;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            PlayerLoop.Initialize();
            try
            {
                foreach (var stage in new[] { RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                                              RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad })
                    PlayerLoop.RuntimeInitialize(stage);
                Scene.Build();
                PlayerLoop.RuntimeInitialize(RuntimeInitializeLoadType.AfterSceneLoad);
            }
            catch (Exception e)
            {
                Scene.Say("the scene could not be loaded: " + e);
                return 1;
            }

            Scene.Say(Commands.Help);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; Commands.Enqueue("quit"); };
            Commands.StartReading(Console.In);
            PlayerLoop.Run(() =>
            {
                ScreenLog.Poll();
                Commands.Pump();
                return true;
            });

            Scene.Say("exit " + PlayerLoop.ExitCode);
            Console.Out.Flush();
            // threads the program left running do not hold the process
            Environment.Exit(PlayerLoop.ExitCode);
            return PlayerLoop.ExitCode;
        }
    }
}
