/*
 * Checks that DotNetWELLAVO7 forwards the progress, error and finished events of its MPT creator
 * to its own events, and forwards Cancel to that creator. A test double stands in for the creator.
 * It records Cancel and raises one event of each kind on demand. The test puts the double in place
 * through the non-public MPTCreator property by reflection.
 */
using System.Collections.Generic;
using System.Reflection;
using WELLAVO;
using Xunit;

public class DotNetWELLAVO7Tests
{
    /// <summary>
    /// Its creation methods are empty, so nothing is built; only Cancel and Raise have effects.
    /// </summary>
    class CreateMPTDouble : CreateMPT
    {
        public bool Cancelled;

        public event _ICreateMPUEvents_OnProgressEventHandler OnProgress;
        public event _ICreateMPUEvents_OnErrorEventHandler OnError;
        public event _ICreateMPUEvents_OnFinishedEventHandler OnFinished;

        public void SetMpp(float mpp, float smallestUnit) { }
        public void Reproject(string srcWKT, string dstWKT) { }
        public void SetOutputFormat(int format, int quality) { }
        public void Create(string plugName, string srcFilename, string outputFilename, string enginePath,
            bool layerIncludeSrc, bool option6, bool option7, MPUType mpuType) { }
        public void Cancel() { Cancelled = true; }

        public void Raise()
        {
            OnProgress?.Invoke(50);
            OnError?.Invoke(E_MPU.E_BANDS_BAD, "bad bands");
            OnFinished?.Invoke(true, "out.mpt");
        }
    }

    [Fact]
    public void CreatorEventsReachTheCallerAndCancelReachesTheCreator()
    {
        var wellavo = new DotNetWELLAVO7(null);
        // Called before any creator is set, so the test also requires that this call does not
        // throw.
        wellavo.Cancel();

        var seen = new List<string>();
        wellavo.OnProgress += percent => seen.Add("progress " + percent);
        wellavo.OnError += (code, text) => seen.Add("error " + code + " " + text);
        wellavo.OnFinished += (aborted, output) => seen.Add("finished " + aborted + " " + output);
        PropertyInfo mptCreator = typeof(DotNetWELLAVO7).GetProperty("MPTCreator", BindingFlags.NonPublic | BindingFlags.Instance);
        var replaced = new CreateMPTDouble();
        var creator = new CreateMPTDouble();
        // A first double is set and then replaced, so replaced.Raise() below must add nothing to
        // seen once the creator is swapped.
        mptCreator.SetValue(wellavo, replaced);
        mptCreator.SetValue(wellavo, creator);

        replaced.Raise();
        creator.Raise();
        wellavo.Cancel();

        // Exactly one entry of each kind, all from creator; any entries left over from replaced
        // would break this equality.
        Assert.Equal(new[] { "progress 50", "error E_BANDS_BAD bad bands", "finished True out.mpt" }, seen);
        Assert.True(creator.Cancelled);
    }
}
