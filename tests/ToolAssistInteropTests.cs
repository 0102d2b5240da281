using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ToolAssistInteropTests
{
    [Fact]
    public void SupportsTEFromVersion65On()
    {
        Assert.True(ToolAssistInterop.SupportsTE(7, 0, 0));
        Assert.False(ToolAssistInterop.SupportsTE(6, 4, 999));
    }

    [Fact]
    public void FindC2MPDLLFindsTheToolsDLLForATXFName()
    {
        string toolFolder = Path.Combine(AppContext.BaseDirectory, "data", "ApplicationInstallation", "FindTool");
        string dll = Path.Combine(toolFolder, "roads.dll");
        Directory.CreateDirectory(toolFolder);
        File.WriteAllText(dll, "");

        Assert.Equal(dll, ToolAssistInterop.FindC2MPDLL("FindTool", "roads"));
        Assert.Equal("", ToolAssistInterop.FindC2MPDLL("FindTool", "rivers"));
    }
}
