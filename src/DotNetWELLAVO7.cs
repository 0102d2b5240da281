/*
 * Drives a COM MPT creator object, forwarding its progress, error and finish events through this
 * class's own events. The constructor keeps the given SGWorld70 handle, which may be null and is
 * then created on first use, and calls a native register export. CreateAnMPT reads the source's
 * WKT, from a temporary imagery or elevation layer when none is given. It then sets the
 * resolution, the reprojection to EPSG 4326 and the output format, and starts Create. The error
 * and finish handlers clear the busy flag so another job can start, and the finalizer calls the
 * native unregister export with the stored handle.
 */
using System;
using System.Runtime.InteropServices; 

/// <summary>
/// Wraps one WELLAVO.CreateMPT object that builds an MPT package from a source file, reprojected to
/// WGS84. An instance runs one job at a time, guarded by _isProcessingMPT.
/// </summary>
public class DotNetWELLAVO7
{
	/// <summary>
	/// The integer value is what SetOutputFormat receives; colour formats are 0 to 7 and height-map
	/// formats start at 100, and this class only ever passes MPTF_USE_SOURCE.
	/// </summary>
	public enum tMPT_BLOCK_FORMAT
	{
        MPTF_UNKNOWN  =  -1,
        MPTF_CLR_JPEG_OLD   = 0,
        MPTF_CLR_JPEG_STD   = 1,
        MPTF_CLR_JPEG_2000  = 2,
        MPTF_CLR_RGB        = 3,
        MPTF_CLR_PNG_24     = 4, 
		MPTF_CLR_PNG_8      = 5,
		MPTF_MPU            = 6,
		MPTF_USE_SOURCE     = 7,

		// height maps
		MPTF_HGT_JPEG_OLD			= 100,
		MPTF_HGT_JPEG_STD			= 101,
		MPTF_HGT_JPEG_2000			= 102,
		MPTF_HGT_FLOAT				= 103,
		MPTF_HGT_PNG_16				= 104,
		MPTF_HGT_PNG_16_8			= 105  // first image 8 bit, second 16 bit
    }

	/// <summary>
	/// Backing field for MPTCreator; assign through the property so the event handlers move with
	/// the instance.
	/// </summary>
	private WELLAVO.CreateMPT withEventsField_MPTCreator;
	private WELLAVO.CreateMPT MPTCreator {
		get { return withEventsField_MPTCreator; }
		// The three handlers are removed from the previous creator before being added to the new
		// one, so a creator from an earlier job stops raising events here and no handler is
		// attached twice.
		set {
			if (withEventsField_MPTCreator != null) {
				withEventsField_MPTCreator.OnProgress -= MPUMPTCreator_OnProgress;
				withEventsField_MPTCreator.OnError -= MPUMPTCreator_OnError;
				withEventsField_MPTCreator.OnFinished -= MPUMPTCreator_OnFinished;
			}
			withEventsField_MPTCreator = value;
			if (withEventsField_MPTCreator != null) {
				withEventsField_MPTCreator.OnProgress += MPUMPTCreator_OnProgress;
				withEventsField_MPTCreator.OnError += MPUMPTCreator_OnError;
				withEventsField_MPTCreator.OnFinished += MPUMPTCreator_OnFinished;
			}
		}
	}
	private TerraExplorerX.SGWorld70 sgWorld;
	/// <summary>
	/// Set just before Create and cleared by OnError, OnFinished or an exception in CreateAnMPT;
	/// while it is set, CreateAnMPT returns false at once.
	/// </summary>
	private bool _isProcessingMPT;
    
	// Event Delegates
	public delegate void OnFinishedHandler(bool aborted,string outputFilename);
	public delegate void OnErrorHandler(WELLAVO.E_MPU errorCode,string errorString);
	public delegate void OnProgressHandler(double Percent);

	// Event Declarations
	public event OnFinishedHandler OnFinished;
	public event OnProgressHandler OnProgress;
	public event OnErrorHandler OnError;

    /// <summary>
    /// Handle returned by the native register export, passed back unchanged to the unregister
    /// export in Unload.
    /// </summary>
    nint dllInstance;

	private void MPUMPTCreator_OnProgress(double Percent)
	{
		if (this.OnProgress != null) {
			OnProgress(Percent);
		}
	}

	private void MPUMPTCreator_OnError(WELLAVO.E_MPU errorCode,string errorString)
	{
		//on error we don't free our callback class, since this object may be used many times
		if (this.OnError != null) {
			OnError(errorCode,errorString);
		}

		// The flag is cleared after subscribers run, so a subscriber that calls CreateAnMPT from
		// inside this event still finds the job busy and gets false.
		_isProcessingMPT = false;
	}

	/// <summary>
	/// As with errors, subscribers run while the job still counts as busy; the flag is reset only
	/// after they return.
	/// </summary>
	private void MPUMPTCreator_OnFinished(bool aborted,string outputFilename)
	{
		if (this.OnFinished != null) {
			OnFinished(aborted,outputFilename);
		}
		//we don't free our callback class, since this object will be used many times

		_isProcessingMPT = false;
	}

	private void Init_SGWorld()
	{
		sgWorld = (TerraExplorerX.SGWorld70)System.Activator.CreateInstance(System.Type.GetTypeFromCLSID(new Guid("3A4F919A-65A8-11D5-85C1-0001023952C1")));
	}

	/// <summary>
	/// Registration runs immediately, so the helper library must be loadable when an instance is
	/// constructed.
	/// </summary>
	public DotNetWELLAVO7(TerraExplorerX.SGWorld70 SGWorld)
	{
		_isProcessingMPT = false;

		sgWorld = SGWorld;
		RegisterWELLAVOComponents();
	}

	/// <summary>
	/// Every exception from Unload is swallowed, because an exception escaping a finalizer would
	/// end the process.
	/// </summary>
	~DotNetWELLAVO7()
	{
        try
        {
		    Unload();
        }
        catch(Exception)
        { }
	}

    /// <summary>
    /// Loads the helper library again and passes the handle stored by RegisterWELLAVOComponents back
    /// to its unregister export. FreeLibrary then drops only the reference this LoadLibrary took.
    /// </summary>
    private void Unload()
    {
        string strDllName = GetDLLPath("TerraExplorerUtils.dll");
        nint dll = LoadLibrary(strDllName);
        nint funcPtr = GetProcAddress(dll, "UnregisterWELLAVOComponents");
        fUnregisterWELLAVOComponents unregister_method = (fUnregisterWELLAVOComponents)Marshal.GetDelegateForFunctionPointer(funcPtr, typeof(fUnregisterWELLAVOComponents));
        unregister_method.Invoke(dllInstance);
        FreeLibrary(dll);
    }

    /// <summary>
    /// Resolves the helper library through GetDLLPath, calls its cdecl RegisterWELLAVOComponents
    /// export and keeps the returned handle; FreeLibrary only drops the reference that this
    /// LoadLibrary call added.
    /// </summary>
    private void RegisterWELLAVOComponents()
    {
        string strDllName = GetDLLPath("TerraExplorerUtils.dll");
        nint dll = LoadLibrary(strDllName);
        nint funcPtr = GetProcAddress(dll, "RegisterWELLAVOComponents");
        fRegisterWELLAVOComponents register_method = (fRegisterWELLAVOComponents)Marshal.GetDelegateForFunctionPointer(funcPtr, typeof(fRegisterWELLAVOComponents));
        dllInstance = register_method.Invoke();
        FreeLibrary(dll);
    }

	/// <summary>
	/// Returns false without doing anything while a job is running; otherwise returns true as soon
	/// as Create has been started, and completion is reported later through OnFinished or OnError.
	/// Any exception clears the busy flag and is rethrown to the caller.
	/// </summary>
	public bool CreateAnMPT(string strSrcFilename,string strOutputMPT,string strPlugName,WELLAVO.MPUType mpuType,string strSrcWKT = null,bool bLayerIncludeSrc = true)
	{
		if (_isProcessingMPT) {
			return false;
		}

		bool bResult = false;

		try {
			// Ensures a trailing comma, so "abc" becomes "abc,"; this same string is passed to
			// layer creation and to Create.
			if (!strPlugName.EndsWith(",")) {
				strPlugName = strPlugName + ",";
			}

			string strEnginePath = this.getSGWorld().Application.ExecutablePath; 

			// Create receives the executable path with a trailing backslash appended when missing.
			if(!strEnginePath.EndsWith("\\"))
			{
				strEnginePath += "\\";
			}

			tMPT_BLOCK_FORMAT cType = tMPT_BLOCK_FORMAT.MPTF_USE_SOURCE; 
			int quality = 90;

			// A fresh creator is made for each job; assigning through the property detaches the
			// handlers from the previous one.
			MPTCreator = (WELLAVO.CreateMPT)System.Activator.CreateInstance(System.Type.GetTypeFromCLSID(new Guid("A16B6129-936B-4722-A83C-1298C028AED2")));

			//this is the smallest unit
			MPTCreator.SetMpp(0f,90f/64f);

			// With no WKT supplied, a layer is created only to read DataSourceWKT: imagery when
			// mpuType is MpuType_Image, elevation otherwise. It is then deleted from the project
			// tree.
			if (strSrcWKT == null)
			{
                TerraExplorerX.ITerrainRasterLayer70 srcLayer;
    				if (mpuType == WELLAVO.MPUType.MpuType_Image) {
    					srcLayer = this.getSGWorld().Creator.CreateImageryLayer(strSrcFilename, 0, 0, 0, 0, 0, strPlugName, "","");
    				} else {
    					srcLayer = this.getSGWorld().Creator.CreateElevationLayer(strSrcFilename, 0, 0, 0, 0, 0, strPlugName, "","");
    				}

    				strSrcWKT = srcLayer.DataSourceWKT;

    				this.getSGWorld().ProjectTree.DeleteItem(srcLayer.ID);
			}
            // The destination system is EPSG 4326, and its WellKnownText string is what Reproject
            // receives.
            TerraExplorerX.ICoordinateSystem70 dstCoordSystem = this.getSGWorld().CoordServices.CreateCoordinateSystem(""); 
            dstCoordSystem.InitFromEPSG(4326);
			MPTCreator.Reproject(strSrcWKT,dstCoordSystem.WellKnownText);

			MPTCreator.SetOutputFormat((int)cType,quality);
    			
			// Set before Create rather than after, so a finish or error event raised while Create
			// is still running is not undone by a later assignment.
			_isProcessingMPT = true;
			MPTCreator.Create(strPlugName,strSrcFilename,strOutputMPT,strEnginePath,bLayerIncludeSrc,false,false,mpuType);
    			
            bResult = true;
		} catch {
			bResult = false;
			_isProcessingMPT = false;
			throw;     //rethrow the exception
		}

		return bResult;
	}

	/// <summary>
	/// Exceptions are ignored, including the one raised when no job has started yet and MPTCreator
	/// is still null.
	/// </summary>
	public void Cancel()
	{
        try
        {
		    MPTCreator.Cancel();
        }
        catch(Exception)
        { }
	}

	/// <summary>
	/// Creates the world COM object from its CLSID on first use when the constructor received null;
	/// later calls reuse the same object.
	/// </summary>
	private TerraExplorerX.SGWorld70 getSGWorld()
	{
		if (sgWorld == null) {
			sgWorld = (TerraExplorerX.SGWorld70)System.Activator.CreateInstance(System.Type.GetTypeFromCLSID(new Guid("3A4F919A-65A8-11D5-85C1-0001023952C1")));
		}

		return sgWorld;
	}

    /// <summary>
    /// Looks in the application base directory first, then in the folder given by ExecutablePath;
    /// if neither file exists, the bare name is returned and LoadLibrary applies its own search
    /// order.
    /// </summary>
    private string GetDLLPath(string _DLLname)
    {
        string strDllname;
        strDllname = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _DLLname);
        if (System.IO.File.Exists(strDllname))
        {
            return strDllname;
        }
        var strEnginePath = this.getSGWorld().Application.ExecutablePath;
        strDllname = System.IO.Path.Combine(strEnginePath, _DLLname);
        if (System.IO.File.Exists(strDllname))
        {
            return strDllname;
        }
        return _DLLname;
    }

    //dll imports
    [DllImport("kernel32.dll")] static extern nint LoadLibrary(string dllToLoad); 
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate nint fRegisterWELLAVOComponents();
    [DllImport("kernel32.dll")] static extern nint GetProcAddress(nint hModule, string procedureName);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int fUnregisterWELLAVOComponents(nint dllInstance);
    [DllImport("kernel32", SetLastError=true)][return: MarshalAsAttribute(UnmanagedType.Bool)] static extern bool FreeLibrary(nint hModule); 
}
