using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;
using Xunit;

/// <summary>J1: the program starts from host/'s scene; ProjectMaster sets the culture and frame rate and instantiates its prefabs.</summary>
public class StartTests
{
    const BindingFlags Fields = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    [Fact]
    public void ProjectMaster_starts_the_program()
    {
        TestScene.Clear();
        PlayerLoop.Initialize();
        var roots = Host.Scene.Build();
        try
        {
            var type = Host.Scene.FindType("ProjectMaster");
            Assert.True(type != null, "ProjectMaster is not in the build");
            var master = (Component)Object.FindObjectOfType(type);
            Assert.NotNull(master);
            Assert.Same(roots[0], master.gameObject);

            // Awake
            Assert.Equal("en-US", CultureInfo.DefaultThreadCurrentCulture?.Name);
            Assert.Equal("en-US", CultureInfo.CurrentCulture.Name);
            Assert.Equal(60, Application.targetFrameRate);
            Assert.Equal(0, QualitySettings.vSyncCount);
            Assert.True(Application.runInBackground);

            var prefabs = (List<GameObject>)type.GetField("instantiatePrefabs", Fields).GetValue(master);
            var instanced = (List<GameObject>)type.GetField("instancedObjects", Fields).GetValue(master);
            Assert.NotEmpty(prefabs);
            Assert.Equal(prefabs.Count, instanced.Count);
            for (int i = 0; i < prefabs.Count; i++)
            {
                var clone = instanced[i];
                Assert.True(clone != null && clone != prefabs[i]);
                Assert.True(clone.activeInHierarchy);
                Assert.Null(clone.transform.parent);
                Assert.Equal(prefabs[i].name + "(Clone)", clone.name);
            }

            // the clone holds the live interface (the prefab's copy does not wake)
            var mainInterface = Host.Scene.FindType("UI.MainInterface");
            Assert.NotNull(mainInterface);
            var live = (Behaviour)Object.FindObjectOfType(mainInterface);
            Assert.NotNull(live);
            Assert.Same(instanced[0].transform, live.transform.root);

            // Start, then the frame rate coroutine a second later: the rate stays one the options offer
            TestScene.Frames(60);
            Assert.Contains(Application.targetFrameRate, Constants.fpsTargets);
            Assert.Equal("en-US", CultureInfo.CurrentCulture.Name);
        }
        finally
        {
            TestScene.Clear();
        }
    }
}
