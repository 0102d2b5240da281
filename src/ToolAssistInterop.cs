using System;
using System.Runtime.InteropServices;

using TerraExplorerX; // using of the Intelli-Sense Interface
using System.Reflection; // for dynamic loading of Unmanaged functions
using System.IO;

/// <summary>
/// Wraps the native tools library through LoadLibrary and GetProcAddress; every export is called
/// with the Cdecl convention and takes UTF-16 string pointers.
/// </summary>
public class ToolAssistInterop
{
    /// <summary>
    /// Each delegate's signature must match the native export exactly, or the call corrupts the
    /// stack.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate IntPtr TA_GetInterface();
    // Releases the pointer to the AlraRio interface. Make sure this Interface is not also in use in the Application
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate void TA_ReleaseInterface(IntPtr obj);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate void TA_FreeMemory(IntPtr buf);

    //gets an object to a Globe interface
    private static SGWorld65 globe;

    // this object will be Unchecked. We cannot reference InterFace of the DLL, because it does not exist until it is loaded dynamically
    IntPtr toolAssistObj;
    IntPtr toolAssistDLL;

    // The first four functions are needed, in order to load the DLL and handle the Object

    [DllImport("kernel32.dll")]
    static extern IntPtr LoadLibrary(string dllToLoad);


    // releases the memory space of the DLL
    [DllImport("kernel32", SetLastError = true)]
    static extern bool FreeLibrary(IntPtr hModule);


    // Procedure Pointer By name. Must be used to get the pointer to a Procedure
    [DllImport("kernel32.dll")]
    static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

    /// <summary>
    /// 
    /// </summary>
    /// <returns>Reference to the TerraExplorerX.SGWorld65 global object</returns>
    private static SGWorld65 getSGWorld()
    {
        // The COM globe object is created once and cached for the life of the process.
        if (globe == null)
        {
            Guid globeGuid = new Guid("3A4F9197-65A8-11D5-85C1-0001023952C1");
            globe = (SGWorld65)Activator.CreateInstance(Type.GetTypeFromCLSID(globeGuid));
        }
        return globe;
    }

    /// <summary>
    /// Default constructor
    /// </summary>
    /// <param name="_strDLLPath">Give an explicit DLL path</param>
    public ToolAssistInterop(string _strDLLPath = "")
    {
        strDLLPath = _strDLLPath;

        // The module handle stays loaded until Release; every instance method resolves its export
        // from this handle.
        toolAssistDLL = LoadLibrary(GetDLLPath()); // loads into member data of Object


        // gets the pointer to the AlraRio interface
        toolAssistObj = ToolAssist_GetInterface();
    }

    /// <summary>
    /// The destructor will release the Object when it is no longer used
    /// </summary>
    ~ToolAssistInterop()
    {
        // Runs on the finalizer thread, so Release calls into the native library from that thread.
        Release();
    }


    private IntPtr ToolAssist_GetInterface()
    {
        IntPtr addressOfFunctionToCall = GetProcAddress(toolAssistDLL, "ToolAssist_GetInterface");
        TA_GetInterface callFunction =
            (TA_GetInterface)Marshal.GetDelegateForFunctionPointer(
                        addressOfFunctionToCall,
                        typeof(TA_GetInterface));

        return callFunction();
    }


    /// <summary>
    /// Buffers returned by the library must be freed by the library's own ToolAssist_FreeMemory,
    /// not by Marshal.FreeHGlobal.
    /// </summary>
    static void ReleaseBuffer(IntPtr dllPtr, IntPtr buf)
    {
        // Free the buffer allocated by the DLL
        IntPtr addressOfFunctionToCall = GetProcAddress(dllPtr, "ToolAssist_FreeMemory");
        TA_FreeMemory callFunction =
            (TA_FreeMemory)Marshal.GetDelegateForFunctionPointer(
                        addressOfFunctionToCall,
                        typeof(TA_FreeMemory));
        callFunction(buf);
    }


    /// <summary>
    /// Order matters: the buffer is freed through the library before the library is unloaded, since
    /// the free function lives in it.
    /// </summary>
    static void FreeLibraryAndReleaseBuffer(IntPtr dllPtr, IntPtr buf)
    {
        ReleaseBuffer(dllPtr, buf);
        FreeLibrary(dllPtr);
    }


    /// <summary>
    /// Function will block caller untill the operation is Done
    /// </summary>
    /// <param name="inFilePath">Can be a file or a folder</param>
    /// <param name="regex">Filter for the operation.</param>
    /// <param name="pathCallback">Optional call back, Will be called on adding a file to the allNames buffer. Can also be used to cancel the operation</param>
    /// <param name="isDirectory">Tell us it is a directory. If false, Tells us is not a directory.</param>
    /// <returns>The names of the files found that match the Regular Expression and path given</returns>
    public static string LoopOverAllData(string inFilePath, string regex,
                            PathEventHandler pathCallback, bool isDirectory)
    {
        // The native call runs inside the helper's constructor, so allNames is already filled when
        // it returns.
        var helper = new LoopOverAllDataHelper(inFilePath, regex,
                             pathCallback, isDirectory);
        return helper.allNames;
    }


    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate IntPtr TA_GetDataFolder(IntPtr path, int iDataLocation);

    /// <summary>
    /// Returns the full path of a folder. The path is determined by three parameters, the root folder, the version and the user name
    /// </summary>
    /// <param name="inFilePath"> one of the internal, LOCAL_APP_DATA or CURRENT_USER_APP_DATA</param>
    /// <param name="dataLocationType"></param>
    /// <returns></returns>
    public static string GetDataFolder(string inFilePath, AlveNia dataLocationType = AlveNia.AVAILABLE_TERRAEXPLORER_DATA)
    {
        // The enum value is passed to the native call as its plain integer, e.g.
        // AVAILABLE_TERRAEXPLORER_DATA as 5.
        int iDataLocation = (int)dataLocationType;
        // Loads its own handle on each call and unloads it afterwards, so this static method needs
        // no instance.
        IntPtr dllPtr = LoadLibrary(ToolAssistInterop.GetDLLPath("ToolsCommon.dll"));
        IntPtr addressOfFunctionToCall = GetProcAddress(dllPtr, "ToolAssist_GetDataFolder");
        IntPtr ptrInFilePath = Marshal.StringToHGlobalUni(inFilePath);

        TA_GetDataFolder callFunction =
        (TA_GetDataFolder)Marshal.GetDelegateForFunctionPointer(
                    addressOfFunctionToCall,
                    typeof(TA_GetDataFolder));
        IntPtr ptrbuf = callFunction(ptrInFilePath, iDataLocation);

        // The string is copied into managed memory before the native buffer is released.
        string result = Marshal.PtrToStringUni(ptrbuf);
        Marshal.FreeHGlobal(ptrInFilePath);
        FreeLibraryAndReleaseBuffer(dllPtr, ptrbuf);

        return result;
    }


    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate IntPtr TA_FindC2MPDLL(IntPtr toolName, IntPtr inFileName);

    /// <summary>
    /// Finds the C2MP DLL of a tool
    /// </summary>
    /// <param name="toolName"> the name of the tool.</param>
    /// <param name="inFileName"> name of the TXF file without the path and without the extension.</param>
    /// <returns> Full path to the DLL if it was found, otherwise empty string.</returns>
    public static string FindC2MPDLL(string toolName, string inFileName)
    {
        // This export is looked up in TerraExplorerUtils.dll, not in ToolsCommon.dll.
        IntPtr dllPtr = LoadLibrary(ToolAssistInterop.GetDLLPath("TerraExplorerUtils.dll"));
        IntPtr addressOfFunctionToCall = GetProcAddress(dllPtr, "ToolAssist_FindC2MPDLL");
        IntPtr ptrToolName = Marshal.StringToHGlobalUni(toolName);
        IntPtr ptrInFileName = Marshal.StringToHGlobalUni(inFileName);

        TA_FindC2MPDLL callFunction =
        (TA_FindC2MPDLL)Marshal.GetDelegateForFunctionPointer(
                    addressOfFunctionToCall,
                    typeof(TA_FindC2MPDLL));
        IntPtr ptrbuf = callFunction(ptrToolName, ptrInFileName);

        string result = Marshal.PtrToStringUni(ptrbuf);
        Marshal.FreeHGlobal(ptrToolName);
        Marshal.FreeHGlobal(ptrInFileName);
        FreeLibraryAndReleaseBuffer(dllPtr, ptrbuf);

        return result;
    }


    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate IntPtr TA_GetDataFile(IntPtr inFilePath, int iDataLocation);

    /// <summary>
    /// Returns a full path appended with a file name
    /// </summary>
    /// <param name="inFilePath">Name of the file</param>
    /// <param name="dataLocationType">one of the internal, LOCAL_APP_DATA, CURRENT_USER_APP_DATA or APP_INSTALLATION</param>
    /// <returns></returns>
    public static string GetDataFile(string inFilePath, AlveNia dataLocationType = AlveNia.AVAILABLE_TERRAEXPLORER_DATA)
    {
        int iDataLocation = (int)dataLocationType;
        // An empty name makes GetDLLPath fall back to the default library name.
        IntPtr dllPtr = LoadLibrary(ToolAssistInterop.GetDLLPath(""));
        IntPtr addressOfFunctionToCall = GetProcAddress(dllPtr, "ToolAssist_GetDataFile");
        IntPtr ptrinFilePath = Marshal.StringToHGlobalUni(inFilePath);

        TA_GetDataFile callFunction =
            (TA_GetDataFile)Marshal.GetDelegateForFunctionPointer(
                        addressOfFunctionToCall,
                        typeof(TA_GetDataFile));
        IntPtr ptrbuf = callFunction(ptrinFilePath, iDataLocation);

        String result = Marshal.PtrToStringUni(ptrbuf);
        Marshal.FreeHGlobal(ptrinFilePath);
        FreeLibraryAndReleaseBuffer(dllPtr, ptrbuf);

        return result;
    }


    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate IntPtr TA_CreateScreenOverlay(IntPtr dll, IntPtr imageName, IntPtr treeItemName,
        int iScreenPosition, double horizontalSize, int iHorizontalUnit,
        double verticalSize, int iVerticalUnit, IntPtr groupId);

    /// <summary>
    /// Create an screen overlay, either an image or a text, on the specific location
    /// </summary>
    /// <param name="imageName">If it is text to be displayed, it is actually the text itself. If it is an image (BMP only), then full path to a bitmap</param>
    /// <param name="treeItemName">The tree item name, this tree item has to be a sibling of the CurrentView, Use null"LorreTo" by default</param>
    /// <param name="screenPosition">this Screen position to display the overlay</param>
    /// <param name="horizontalSize">Horizontal size of the overlay, either pixels or fraction out of the whole screen</param>
    /// <param name="horizontalUnit">Horizontal size unit. (FRACTION or PIXELS)</param>
    /// <param name="verticalSize">Vertical size of the overlay, either pixels or fraction out of the whole screen</param>
    /// <param name="verticalUnit">Vertical size unit. (FRACTION or PIXELS)</param>
    /// <param name="groupId">if It is not empty then a screen overlay that is not new and red with this dll will not be added</param>
    /// <returns></returns>
    public string CreateScreenOverlay(
         string imageName, string treeItemName, OverlayScreenPosition screenPosition,
         double horizontalSize, OverlaySizeUnit horizontalUnit,
         double verticalSize, OverlaySizeUnit verticalUnit, string groupId)
    {
        IntPtr addressOfFunctionToCall = GetProcAddress(toolAssistDLL, "ToolAssist_CreateScreenOverlay");
        IntPtr ptrImageName = Marshal.StringToHGlobalUni(imageName);
        IntPtr ptrTreeItemName = Marshal.StringToHGlobalUni(treeItemName);
        IntPtr ptrGroupId = Marshal.StringToHGlobalUni(groupId);
        // Enums are passed to the native code as their integer values, so their declared order
        // must match the native side.
        int iScreenPosition = (int)screenPosition;
        int iHorizontalUnit = (int)horizontalUnit;
        int iVerticalUnit = (int)verticalUnit;

        TA_CreateScreenOverlay callFunction =
            (TA_CreateScreenOverlay)Marshal.GetDelegateForFunctionPointer(
                        addressOfFunctionToCall,
                        typeof(TA_CreateScreenOverlay));
        IntPtr ptrbuf = callFunction(
            toolAssistObj, ptrImageName, ptrTreeItemName,
            iScreenPosition, horizontalSize, iHorizontalUnit,
            verticalSize, iVerticalUnit, ptrGroupId);

        String result = Marshal.PtrToStringUni(ptrbuf);
        // Uses the instance's long-lived handle, so the library is not unloaded here.
        ReleaseBuffer(toolAssistDLL, ptrbuf);

        Marshal.FreeHGlobal(ptrImageName);
        Marshal.FreeHGlobal(ptrTreeItemName);
        Marshal.FreeHGlobal(ptrGroupId);

        return result;
    }


    private void Release()
    {
        IntPtr addressOfFunctionToCall = GetProcAddress(toolAssistDLL, "ToolAssist_ReleaseInterface");
        // Zero when the library or the export was missing at construction: there is nothing to release.
        if (addressOfFunctionToCall != IntPtr.Zero)
        {
            TA_ReleaseInterface callFunction =
                (TA_ReleaseInterface)Marshal.GetDelegateForFunctionPointer(
                            addressOfFunctionToCall,
                            typeof(TA_ReleaseInterface));

            // free the Reference to the ToolsAssist interface
            callFunction(toolAssistObj);
        }

        // After this the handle and the interface pointer are invalid; any further instance call
        // would resolve exports from an unloaded module.
        FreeLibrary(toolAssistDLL);
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int TA_SetToolName(IntPtr dll, IntPtr toolName);

    /// <summary>
    /// Will set the name of the Tool for messages, Configuration files etc.
    /// </summary>
    /// <param name="toolName"></param>
    public void SetToolName(string toolName)
    {
        IntPtr addressOfFunctionToCall = GetProcAddress(toolAssistDLL, "ToolAssist_SetToolName");
        IntPtr ptrToolName = Marshal.StringToHGlobalUni(toolName);

        TA_SetToolName callFunction =
            (TA_SetToolName)Marshal.GetDelegateForFunctionPointer(
                        addressOfFunctionToCall,
                        typeof(TA_SetToolName));
        callFunction(toolAssistObj, ptrToolName);
        Marshal.FreeHGlobal(ptrToolName);
    }

    // delegate for the SupportTE function
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate Boolean TA_SupportsTE(Int32 vMajor, Int32 vMinor, Int32 vBuild);

    /// <summary>
    /// The three version parts are passed straight through; the library decides support and is
    /// unloaded right after the call.
    /// </summary>
    public static Boolean SupportsTE(Int32 vMajor, Int32 vMinor, Int32 vBuild)
    {
        Boolean res;

        IntPtr dllPtr = LoadLibrary(ToolAssistInterop.GetDLLPath("TerraExplorerUtils.dll"));
        IntPtr addressOfFunctionToCall = GetProcAddress(dllPtr, "SupportsTE");
        TA_SupportsTE callFunction =
            (TA_SupportsTE)Marshal.GetDelegateForFunctionPointer(
                        addressOfFunctionToCall,
                        typeof(TA_SupportsTE));

        res = callFunction(vMajor, vMinor, vBuild);
        FreeLibrary(dllPtr);

        return res;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate IntPtr TA_GetConfiguredValue(IntPtr dll, IntPtr keyPath);

    /// <summary>
    /// Reads a configured value
    /// </summary>
    /// <param name="keyPath"></param>
    /// <returns>the configured value</returns>
    public string GetConfiguredValue(string keyPath)
    {
        IntPtr addressOfFunctionToCall = GetProcAddress(toolAssistDLL, "ToolAssist_GetConfiguredValue");
        IntPtr ptrKeyPath = Marshal.StringToHGlobalUni(keyPath);
        TA_GetConfiguredValue callFunction =
            (TA_GetConfiguredValue)Marshal.GetDelegateForFunctionPointer(
                        addressOfFunctionToCall,
                        typeof(TA_GetConfiguredValue));

        // The returned buffer belongs to the library and is released once it has been copied into
        // a string.
        IntPtr ptrPath = callFunction(toolAssistObj, ptrKeyPath);
        String path = Marshal.PtrToStringUni(ptrPath);
        ReleaseBuffer(toolAssistDLL, ptrPath);

        Marshal.FreeHGlobal(ptrKeyPath);
        return path;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int TA_SetConfiguredValue(IntPtr dll, IntPtr keyPath, IntPtr value);

    /// <summary>
    /// Sets a configured value
    /// </summary>
    /// <param name="keyPath"></param>
    /// <param name="value"></param>
    public void SetConfiguredValue(string keyPath, string value)
    {
        IntPtr addressOfFunctionToCall = GetProcAddress(toolAssistDLL, "ToolAssist_SetConfiguredValue");
        IntPtr ptrKeyPath = Marshal.StringToHGlobalUni(keyPath);
        IntPtr ptrValue = Marshal.StringToHGlobalUni(value);

        TA_SetConfiguredValue callFunction =
            (TA_SetConfiguredValue)Marshal.GetDelegateForFunctionPointer(
                        addressOfFunctionToCall,
                        typeof(TA_SetConfiguredValue));

        callFunction(toolAssistObj, ptrKeyPath, ptrValue);
        Marshal.FreeHGlobal(ptrKeyPath);
        Marshal.FreeHGlobal(ptrValue);
    }

    // Saves the DLL's parameters to the config file. 
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate Int32 TA_SaveConfiguration(IntPtr dll);

    public void SaveConfiguration()
    {
        IntPtr addressOfFunctionToCall = GetProcAddress(toolAssistDLL, "ToolAssist_SaveConfiguration");
        TA_SaveConfiguration callFunction =
            (TA_SaveConfiguration)Marshal.GetDelegateForFunctionPointer(
                        addressOfFunctionToCall,
                        typeof(TA_SaveConfiguration));

        // Writes the values previously set with SetConfiguredValue to the configuration file.
        callFunction(toolAssistObj);
    }


    /// <summary>
    /// Search order: the application base directory first, then the cached folder, then the folder
    /// reported by the running globe; if none holds the file, the bare name is returned so
    /// LoadLibrary applies the system search order.
    /// </summary>
    public static String GetDLLPath(string _DLLname = "")
    {
        string fullpath;
        if (_DLLname.Length == 0) _DLLname = strDLLName;

        fullpath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                            _DLLname); //The first argument is the path 
                                       //to transfer a dll to your solution root folder / bin / debug
        if (File.Exists(fullpath))
        {
            // A file found in the base directory also fixes the cache, so later lookups for other
            // libraries try this folder too.
            strDLLPath = AppDomain.CurrentDomain.BaseDirectory;
            return fullpath;
        }
        if (strDLLPath == null || strDLLPath.Length == 0)
        {
            // Only on a cache miss is the globe COM object created and queried.
            strDLLPath = getSGWorld().Application.ExecutablePath; // via the running world
        }
        fullpath = Path.Combine(strDLLPath, _DLLname);
        if (File.Exists(fullpath))
        {
            return fullpath;
        }
        return _DLLname;
    }



    #region privates

    private static string strDLLName = "ToolsCommon.dll";
    /// <summary>
    /// Shared by all instances; the constructor overwrites it with its argument.
    /// </summary>
    private static string strDLLPath = null; // cache the dll path


    #region LoopOverAllData Helper Stuff
    public delegate void PathEventHandler(string path);

    // Helper aka privates for LoopOverAllData:
    class LoopOverAllDataHelper
    {
        public string allNames;
        PathEventHandler pathCallback;
        public LoopOverAllDataHelper(string inFilePath, string regex,
                                         PathEventHandler _pathCallback, bool isDirectory)
        {
            pathCallback = _pathCallback;
            IntPtr dllPtr = LoadLibrary(ToolAssistInterop.GetDLLPath());
            IntPtr addressOfFunctionToCall = GetProcAddress(dllPtr, "ToolAssist_LoopOverAllData");

            IntPtr ptrinFilePath = Marshal.StringToHGlobalUni(inFilePath);
            IntPtr ptrRegex = Marshal.StringToHGlobalUni(regex);

            TA_LoopOverAllData callFunction =
                (TA_LoopOverAllData)Marshal.GetDelegateForFunctionPointer(
                            addressOfFunctionToCall,
                            typeof(TA_LoopOverAllData));

            // The delegate instance must stay alive for the whole native call; it is only passed
            // as an argument, and the native code calls it back once per file found.
            IntPtr ptrbuf = callFunction(ptrinFilePath,
                                  ptrRegex,
                                  new LocalPathEventHandler(LocalPathHandler),
                                  isDirectory);

            Marshal.FreeHGlobal(ptrinFilePath);
            Marshal.FreeHGlobal(ptrRegex);

            allNames = Marshal.PtrToStringUni(ptrbuf);

            FreeLibraryAndReleaseBuffer(dllPtr, ptrbuf);
        }

        /// <summary>
        /// Native callback target; it converts each UTF-16 path and forwards it to the optional
        /// managed handler.
        /// </summary>
        void LocalPathHandler(IntPtr path)
        {
            if (pathCallback != null)
            {
                string bstrPath = Marshal.PtrToStringUni(path);
                pathCallback(bstrPath);
            }
        }

        /// <summary>
        /// Cdecl is required because the native side calls back with that convention.
        /// </summary>
        [UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
        public delegate void LocalPathEventHandler(IntPtr path);

        // IntPtr inFilePath, IntPtr regex, IntPtr msgOutIndicator,int isDirectory
        [UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
        private delegate IntPtr TA_LoopOverAllData(
                                            IntPtr inFilePath,
                                            IntPtr regex,
                            [MarshalAs(UnmanagedType.FunctionPtr)] LocalPathEventHandler pathEventHandler,
                            [MarshalAs(UnmanagedType.I1)] bool isDirectory);
    }
    #endregion // LoopOverAllData Helper Stuff

    #endregion // privates


    /// <summary>
    /// Integer values are part of the native contract and must not be renumbered.
    /// </summary>
    public enum AlveNia
    {
        PRIVATE_USER_TERRAEXPLORER_DATA = 1,
        MACHINE_SHARED_TERRAEXPLORER_DATA = 2,
        APPLICATION_INSTALLATION_TERRAEXPLORER_DATA = 3, // Terrain cache, c2mp definitions, etc.
        TERRAEXPLORER_SAVE_DATA_LOCATION = 4,
        AVAILABLE_TERRAEXPLORER_DATA = 5,
        APPLICATION_INSTALLATION_TERRAEXPLORER = 6, // don't use this for reading/writing data!
        TERRAEXPLORER_CACHE = 7, // texture cache
    };


    /// <summary>
    /// Values start at 0 and run row by row, top-left to bottom-right, 0 to 8.
    /// </summary>
    public enum OverlayScreenPosition
    {
        OVERLAY_SCREENPOSITION_TOPLEFT = 0,
        OVERLAY_SCREENPOSITION_TOPCENTER,
        OVERLAY_SCREENPOSITION_TOPRIGHT,
        OVERLAY_SCREENPOSITION_CENTERLEFT,
        OVERLAY_SCREENPOSITION_CENTER,
        OVERLAY_SCREENPOSITION_CENTERRIGHT,
        OVERLAY_SCREENPOSITION_BOTTOMLEFT,
        OVERLAY_SCREENPOSITION_BOTTOMCENTER,
        OVERLAY_SCREENPOSITION_BOTTOMRIGHT
    }

    public enum OverlayType
    {
        OVERLAYTYPE_TEXT,
        OVERLAYTYPE_IMAGE
    }

    public enum OverlaySizeUnit
    {
        OVERLAY_SIZEUNIT_FRACTION,
        OVERLAY_SIZEUNIT_PIXELS
    }
}
