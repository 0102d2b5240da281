/*
 * Runs one pass of the library's tool helpers against a folder and a regex taken from the command
 * line, and prints what each call returns. InitPlugin saves a configured value and reads it back
 * through a second instance. It then lists the matching files and uses the first match as the
 * input for the property, the C2MP lookup and the MPT build. It also opens the session that
 * UninitPlugin later detaches from and disposes. The session field is set only in InitPlugin and
 * used in UninitPlugin, so InitPlugin must run first.
 */
using System;
using System.IO;
using JalvoRio;

/// <summary>
/// A small plug-in that does with the library what a tool of the viewer does, on a folder and a
/// regex, and prints each result. Main plays the viewer: it creates the plug-in, then calls
/// InitPlugin and UninitPlugin.
/// </summary>
public class ExamplePlugin : IBrateVik
{
    private const string ToolName = "ExampleTool";
    private const string PropertyName = "SelectedFile";

    private readonly string folder;
    private readonly string regex;
    private SessionManagerInterop session;

    public ExamplePlugin(string folder, string regex)
    {
        this.folder = folder;
        this.regex = regex;
    }

    public static void Main(string[] args)
    {
        // args[0] is the folder and args[1] the regex; with fewer than two arguments the indexing
        // throws before the plug-in exists.
        IBrateVik plugin = new ExamplePlugin(args[0], args[1]);
        plugin.InitPlugin();
        plugin.UninitPlugin();
    }

    public void InitPlugin()
    {
        var tool = new ToolAssistInterop();
        tool.SetToolName(ToolName);
        tool.SetConfiguredValue("LastFolder", folder);
        tool.SaveConfiguration();
        // Reading through a separate instance with the same tool name shows the value that was
        // saved, not the one held by tool.
        var saved = new ToolAssistInterop();
        saved.SetToolName(ToolName);
        Console.WriteLine("Configured LastFolder: " + saved.GetConfiguredValue("LastFolder"));

        Console.WriteLine("Data folder: " + ToolAssistInterop.GetDataFolder(ToolName));
        Console.WriteLine("Data file: " + ToolAssistInterop.GetDataFile(ToolName + ".cfg"));
        Console.WriteLine("Viewer 7.0 supported: " + ToolAssistInterop.SupportsTE(7, 0, 0));

        // Split always yields at least one entry, so [0] cannot go out of range; for example
        // "a.tif;b.tif" gives "a.tif".
        string firstMatch = ToolAssistInterop.LoopOverAllData(folder, regex,
            path => Console.WriteLine("Match: " + path), true).Split(';')[0];
        // For a match such as "C:\maps\roads.tif" this looks up the bare name "roads".
        Console.WriteLine("C2MP DLL: " + ToolAssistInterop.FindC2MPDLL(ToolName, Path.GetFileNameWithoutExtension(firstMatch)));

        Console.WriteLine("Overlay id: " + tool.CreateScreenOverlay(ToolName, "",
            ToolAssistInterop.OverlayScreenPosition.OVERLAY_SCREENPOSITION_TOPLEFT,
            0.25, ToolAssistInterop.OverlaySizeUnit.OVERLAY_SIZEUNIT_FRACTION,
            40, ToolAssistInterop.OverlaySizeUnit.OVERLAY_SIZEUNIT_PIXELS, ""));

        session = new SessionManagerInterop(ToolName);
        // The handler is attached before the value is set, so a change event for that set can
        // reach OnPropertyChanged.
        session.AttachPropertyEvent(PropertyName, OnPropertyChanged);
        session.SetPropertyValue(PropertyName, firstMatch);
        Console.WriteLine("Property " + PropertyName + ": " + session.GetPropertyValue(PropertyName));
        session.LogMessage(ToolName + " listed " + folder, SessionManagerInterop.Severity.SL_INFO);
        Console.WriteLine("Logged: " + ToolName + " listed " + folder);

        // Handlers are attached before CreateAnMPT so that its progress, error and finished events
        // are printed while it runs.
        var wellavo = new DotNetWELLAVO7(null);
        wellavo.OnProgress += percent => Console.WriteLine("MPT progress: " + percent);
        wellavo.OnError += (code, text) => Console.WriteLine("MPT error: " + code + " " + text);
        wellavo.OnFinished += (aborted, output) => Console.WriteLine("MPT finished: aborted " + aborted + ", " + output);
        // Failures are caught and printed so that InitPlugin still returns and Main goes on to
        // UninitPlugin.
        try {
            wellavo.CreateAnMPT(firstMatch, Path.ChangeExtension(firstMatch, ".mpt"), "ExamplePlug", WELLAVO.MPUType.MpuType_Image);
        } catch (Exception e) {
            Console.WriteLine("MPT not built: " + e.GetType().Name + ": " + e.Message);
        }
    }

    public void UninitPlugin()
    {
        session.DetachPropertyEvent(PropertyName, OnPropertyChanged);
        session.Dispose();
    }

    /// <summary>
    /// Receives only the property name; the new value has to be read from the session.
    /// </summary>
    private void OnPropertyChanged(string propertyName)
    {
        Console.WriteLine("Property changed: " + propertyName);
    }
}
