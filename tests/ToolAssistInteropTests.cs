/*
 * Exercises ToolAssistInterop against real files and folders: the version check, the DLL lookup,
 * saved configuration, data-location lookup, the recursive file search, overlay grouping, and
 * finalizing an instance whose library never loaded. Parallel runs are disabled for the assembly,
 * so tests that write into the shared data locations run one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Xunit;
using static ToolAssistInterop;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ToolAssistInteropTests
{
    [Fact]
    public void SupportsTEFromVersion65On()
    {
        Assert.True(SupportsTE(7, 0, 0));
        // 6.4.999 rejected and 7.0.0 accepted bracket the 6.5 cutoff that the test name states.
        Assert.False(SupportsTE(6, 4, 999));
    }

    [Fact]
    public void FindC2MPDLLFindsTheToolsDLLForATXFName()
    {
        // The DLL goes into the tool's folder under the application-installation location.
        // FindC2MPDLL must return its full path for "roads" and an empty string for "rivers",
        // which has no DLL.
        string toolFolder = GetDataFolder("FindTool", AlveNia.APPLICATION_INSTALLATION_TERRAEXPLORER_DATA);
        string dll = Path.Combine(toolFolder, "roads.dll");
        Directory.CreateDirectory(toolFolder);
        File.WriteAllText(dll, "");

        Assert.Equal(dll, FindC2MPDLL("FindTool", "roads"));
        Assert.Equal("", FindC2MPDLL("FindTool", "rivers"));
    }

    [Fact]
    public void SavedConfiguredValuesAreReadBackUnderTheSameToolName()
    {
        string toolName = "ConfigTool" + Guid.NewGuid().ToString("N");
        var tool = new ToolAssistInterop();
        tool.SetToolName(toolName);
        // A slash-separated key. The unset key "Colors/Fill" in the same configuration must read
        // back as an empty string.
        tool.SetConfiguredValue("Colors/Line", "red");
        tool.SaveConfiguration();

        var again = new ToolAssistInterop();
        again.SetToolName(toolName);

        Assert.Equal("red", again.GetConfiguredValue("Colors/Line"));
        Assert.Equal("", again.GetConfiguredValue("Colors/Fill"));
    }

    [Fact]
    public void AvailableDataIsTheFirstLocationThatHoldsThePath()
    {
        string name = "shared" + Guid.NewGuid().ToString("N") + ".txt";
        // The file exists only in the machine-shared location, so GetDataFile without a location
        // must fall through to it. For a file found in no location, it must return the
        // private-user path.
        string shared = GetDataFile(name, AlveNia.MACHINE_SHARED_TERRAEXPLORER_DATA);
        Directory.CreateDirectory(Path.GetDirectoryName(shared));
        File.WriteAllText(shared, "");

        // Folders resolve under the test's base directory; for example, "maps" in the private-user
        // location is base\data\PrivateUser\maps.
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "data", "PrivateUser", "maps"),
            GetDataFolder("maps", AlveNia.PRIVATE_USER_TERRAEXPLORER_DATA));
        Assert.Equal(shared, GetDataFile(name));
        Assert.Equal(GetDataFile("missing.txt", AlveNia.PRIVATE_USER_TERRAEXPLORER_DATA), GetDataFile("missing.txt"));
    }

    [Fact]
    public void LoopOverAllDataFindsTheMatchingFilesInSubfolders()
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        string match = Path.Combine(folder, "sub", "city.tif");
        File.WriteAllText(match, "");
        File.WriteAllText(Path.Combine(folder, "sub", "city.txt"), "");
        var reported = new List<string>();

        // city.txt fails the pattern \.tif$. With one match, the returned string is that single
        // path, and the callback receives the same path once.
        string all = LoopOverAllData(folder, @"\.tif$", reported.Add, true);

        Assert.Equal(new[] { match }, reported);
        Assert.Equal(match, all);
        // Cleanup runs only if the asserts pass; a failing assert leaves the temp folder behind.
        Directory.Delete(folder, true);
    }

    [Fact]
    public void ScreenOverlaysOfOneGroupAreAddedOnce()
    {
        var tool = new ToolAssistInterop();
        string group = Guid.NewGuid().ToString("N");
        // Only the group id varies between calls, so differing results come from grouping alone.
        string Add(string groupId) => tool.CreateScreenOverlay("Hello", "", OverlayScreenPosition.OVERLAY_SCREENPOSITION_TOPLEFT,
            0.2, OverlaySizeUnit.OVERLAY_SIZEUNIT_FRACTION, 40, OverlaySizeUnit.OVERLAY_SIZEUNIT_PIXELS, groupId);

        string first = Add(group);

        // An empty group id gives a new overlay, while repeating the group id returns the first id
        // instead of adding another.
        Assert.NotEqual(first, Add(""));
        Assert.Equal(first, Add(group));
    }

    [Fact]
    public void FinalizingAnInstanceWhoseLibraryNeverLoadedDoesNotThrow()
    {
        // An uninitialized instance holds what a constructor that failed to load the library leaves.
        foreach (Type type in new[] { typeof(ToolAssistInterop), typeof(JalvoRio.SessionManagerInterop) })
        {
            object unloaded = RuntimeHelpers.GetUninitializedObject(type);
            // Stops the garbage collector from finalizing the object later. The test calls
            // Finalize itself by reflection, and any exception it throws surfaces as a
            // TargetInvocationException that fails the test.
            GC.SuppressFinalize(unloaded);

            type.GetMethod("Finalize", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(unloaded, null);
        }
    }
}
