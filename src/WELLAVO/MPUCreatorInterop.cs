using System.Runtime.InteropServices;

namespace WELLAVO
{
    /// <summary>
    /// Declared from the type library eab73fcf-e636-435e-98b2-a74d630fc03b, so values must match the
    /// library. Not marked as embedded interop types: callers have no interop assembly to match them.
    /// </summary>
    public enum E_MPU
    {
        E_MPU_BEING_CREATED = 0,
        E_MPU_NAME_IS_DIRECTORY = 1,
        E_MPU_BAD_PATH = 2,
        E_MPU_UNWRITABLE = 3,
        E_BANDS_BAD = 4,
        E_BANDS_BAD_CRITICAL = 5,
        E_PLUG_NAME_MISSING = 6,
        E_SOURCE_NAME_MISSING = 7,
        E_SOURCE_FILE_NOT_FOUND = 8,
        E_PLUG_GENERIC_LOAD_ERROR = 9,
        E_BRK_FILE_NOT_OPENED = 10,
        E_MPU_GENERIC_CREATE_ERROR = 11,
        E_INPUT_INVALID = 12,
        E_MPU_FILE_DIFF_EXIST = 13,
        E_MPU_ACCESS_DENIED = 14,
        E_MPU_WIDTH_OR_HEIGHT_0 = 15
    }

    public enum MPUType
    {
        /// <summary>
        /// Values 3 and 4 come from the type library; gaps are not meant to be filled.
        /// </summary>
        MpuType_Image = 3,
        MpuType_Elevation = 4
    }

    // Events for creating MPU setup:
    public delegate void _ICreateMPUEvents_OnErrorEventHandler(E_MPU errorCode, [MarshalAs(UnmanagedType.BStr)] string errorString);

    /// <summary>
    /// Called once when creation ends; aborted tells a cancelled run from a completed one.
    /// </summary>
    public delegate void _ICreateMPUEvents_OnFinishedEventHandler(bool aborted, [MarshalAs(UnmanagedType.BStr)] string outputFilename);

    /// <summary>
    /// Reports creation progress as a percentage.
    /// </summary>
    public delegate void _ICreateMPUEvents_OnProgressEventHandler(double Percent);

    /// <summary>
    /// The MPT creator that DotNetWELLAVO7 drives. Its GUID is not in the project, so it is declared
    /// as a plain interface.
    /// </summary>
    public interface CreateMPT
    {
        void SetMpp(float mpp, float smallestUnit);

        void Reproject(string srcWKT, string dstWKT);

        void SetOutputFormat(int format, int quality);

        void Create(string plugName, string srcFilename, string outputFilename, string enginePath,
            bool layerIncludeSrc, bool option6, bool option7, MPUType mpuType);

        void Cancel();

        event _ICreateMPUEvents_OnProgressEventHandler OnProgress;

        event _ICreateMPUEvents_OnErrorEventHandler OnError;

        event _ICreateMPUEvents_OnFinishedEventHandler OnFinished;
    }
}
