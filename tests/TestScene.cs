using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// The engine stand-in keeps one scene per process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Runs the stand-in's frame loop for tests and clears the scene between them.</summary>
public static class TestScene
{
    /// <summary>Before any test: the program's data as it ships, copied to a folder the program may write in.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void ShipData()
    {
        string temp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "atc-tests-" + Environment.ProcessId);
        string shipped = System.IO.Path.GetFullPath(AppContext.BaseDirectory + "../../../../src/Data");
        foreach (string file in System.IO.Directory.GetFiles(shipped, "*", System.IO.SearchOption.AllDirectories))
        {
            string target = System.IO.Path.Combine(temp, "Data", System.IO.Path.GetRelativePath(shipped, file));
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));
            System.IO.File.Copy(file, target, true);
        }
        Environment.SetEnvironmentVariable("UNITY_DATA_PATH", temp + "/Data");
        Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", temp + "/Persistent");
    }

    /// <summary>Runs frames of a fixed length (1/fps seconds) until the condition holds; false if it never did.</summary>
    public static bool RunUntil(Func<bool> condition, int maxFrames = 500, int fps = 50)
    {
        Time.captureFramerate = fps;
        for (int i = 0; i < maxFrames; i++)
        {
            if (condition()) return true;
            PlayerLoop.RunFrame();
        }
        return condition();
    }

    public static void Frames(int count, int fps = 50) => RunUntil(() => false, count, fps);

    public static void Clear()
    {
        PlayerLoop.Initialize();
        var roots = new List<GameObject>();
        SceneManager.GetActiveScene().GetRootGameObjects(roots);
        foreach (GameObject root in roots) UnityEngine.Object.DestroyImmediate(root);
    }
}
