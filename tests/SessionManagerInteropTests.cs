/*
 * Checks that two SessionManagerInterop instances on one context share property values, and that a
 * cleared value reads as an empty string. Another test checks that property events stop after
 * detaching. A third checks that LogMessage appends a severity-prefixed line to the log file. Each
 * context is a fresh GUID, so the tests do not see each other's properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JalvoRio;
using Xunit;

public class SessionManagerInteropTests
{
    [Fact]
    public void SessionsOfOneContextShareProperties()
    {
        string context = Guid.NewGuid().ToString("N");
        using var writer = new SessionManagerInterop(context);
        using var reader = new SessionManagerInterop(context);

        writer.SetPropertyValue("Layer", "roads");
        Assert.Equal("roads", reader.GetPropertyValue("Layer"));

        writer.ClearPropertyValue("Layer");
        Assert.Equal("", reader.GetPropertyValue("Layer"));
    }

    [Fact]
    public void PropertyEventsReachAttachedHandlersOnly()
    {
        string context = Guid.NewGuid().ToString("N");
        using var listener = new SessionManagerInterop(context);
        using var writer = new SessionManagerInterop(context);
        var names = new List<string>();
        SessionManagerInterop.PropertyEventHandler handler = names.Add;

        listener.AttachPropertyEvent("Layer", handler);
        writer.SetPropertyValue("Layer", "roads");
        listener.DetachPropertyEvent("Layer", handler);
        // This set comes after the detach, so "rivers" adds nothing and names holds the single
        // "Layer" from the first set.
        writer.SetPropertyValue("Layer", "rivers");

        Assert.Equal(new[] { "Layer" }, names);
    }

    [Fact]
    public void LogMessageAppendsTheSeverityAndMessage()
    {
        string message = "logged " + Guid.NewGuid().ToString("N");
        using var session = new SessionManagerInterop();

        session.LogMessage(message, SessionManagerInterop.Severity.SL_WARNING);

        // The log file is found through the private-user data location, and a whole line is
        // expected to equal "WARNING: " followed by the message.
        string log = ToolAssistInterop.GetDataFile("SessionManager.log", ToolAssistInterop.AlveNia.PRIVATE_USER_TERRAEXPLORER_DATA);
        Assert.Contains("WARNING: " + message, File.ReadAllLines(log));
    }
}
