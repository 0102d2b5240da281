/*
 * Loads a native library, ToolsCommon.dll by default, and drives a session object through its
 * cdecl exports, each looked up by name on every call. The constructor loads the library and
 * obtains the object handle for a context name. Property get, set and clear and logging copy their
 * strings into unmanaged UTF-16 buffers and free them after the call. Property change
 * notifications arrive through one shared native callback, which dispatches to the managed handler
 * registered for that property name. Dispose or the finalizer releases the object and then frees
 * the library, at most once.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

namespace JalvoRio
{
	public class SessionManagerInterop : IDisposable
	{
		/// <summary>
		/// Library name used when GetDLLPath is called with an empty name.
		/// </summary>
		private static string strDLLName = "ToolsCommon.dll";
		/// <summary>
		/// Static, so shared by all instances: each constructor overwrites it. GetDLLPath sets it
		/// to the base directory when the file is found there, or to the world's ExecutablePath
		/// when it is empty.
		/// </summary>
		private static string strDLLPath = null;
        /// <summary>
        /// Static world object, created by getSGWorld only when GetDLLPath needs ExecutablePath.
        /// </summary>
        private static TerraExplorerX.SGWorld65 globe = null;

		public enum CallBackId 
		{
			ONFRAME_CBID = 1,
			ONLBUTTONDOWN_CBID = 2,
			ONLBUTTONUP_CBID = 3,
			ONLOADFINISHED_CBID = 4,
			ONFILESAVE_CBID = 5,
			ONFILECLOSING_CBID = 6,
			ONFILECLOSED_CBID = 7
		}
		
		public enum CalculationSource
		{
			CALCULATIONSOURCE_DEFAULT = 0,
			CALCULATIONSOURCE_WMM = 1,
			CALCULATIONSOURCE_GEOTRANS = 2
		}

		/// <summary>
		/// DATAITEMTYPE_ALL is 0xFF = 255, a mask that contains each single-bit value 1, 2, 4 and
		/// 8.
		/// </summary>
		public enum DataItemType                            
		{
			DATAITEMTYPE_MODEL = 1,
			DATAITEMTYPE_IMAGE = 2,
			DATAITEMTYPE_ALL = 0xFF,	
			DATAITEMTYPE_TEMPLATE = 4,
			DATAITEMTYPE_DOCUMENT = 8
		}

		/// <summary>
		/// Apart from BASIC, the values are distinct bits, so a combined mode is a bitwise OR, for
		/// example DRAW_LINE | MULTIPLE_LINES = 10.
		/// </summary>
		public enum DropModeType
		{
			DROPMODETYPE_BASIC = 0,
			DROPMODETYPE_FORWARD_MOVEMENT_EVENT = 1,
			DROPMODETYPE_DRAW_LINE = 2,
			DROPMODETYPE_DISCARD_LINE_ON_FINISH = 4,
			DROPMODETYPE_MULTIPLE_LINES = 8,		
			DROPMODETYPE_DRAW_LINE_AS_POLYGON = 16
		}

		public enum OutputFormat                            
		{
			XML_OUTPUT = 0,
			JSON_OUTPUT = 1
		}

		public enum OverlaySizeUnit
		{
			OVERLAY_SIZEUNIT_FRACTION = 0,
			OVERLAY_SIZEUNIT_PIXELS = 1
		}

		public enum OverlayType 
		{
			OVERLAYTYPE_TEXT = 0,
			OVERLAYTYPE_IMAGE = 1
		}

		public enum OverlayScreenPosition
		{
			OVERLAY_SCREENPOSITION_TOPLEFT = 0,
			OVERLAY_SCREENPOSITION_TOPCENTER = 1,
			OVERLAY_SCREENPOSITION_TOPRIGHT = 2,
			OVERLAY_SCREENPOSITION_CENTERLEFT = 3,
			OVERLAY_SCREENPOSITION_CENTER = 4,
			OVERLAY_SCREENPOSITION_CENTERRIGHT = 5,
			OVERLAY_SCREENPOSITION_BOTTOMLEFT = 6,
			OVERLAY_SCREENPOSITION_BOTTOMCENTER = 7,
			OVERLAY_SCREENPOSITION_BOTTOMRIGHT = 8
		}

		/// <summary>
		/// Values step by 5, from FATAL = 5 to DEBUG2 = 30; LogMessage passes them as a plain int.
		/// </summary>
		public enum Severity 
		{
			SL_FATAL = 0x5,
			SL_ERROR = 0xA,
			SL_WARNING = 0xF,
			SL_INFO = 0x14,
			SL_DEBUG = 0x19,
			SL_DEBUG2 = 0x1E

		}
	
		[DllImport("kernel32")]
		private static extern IntPtr LoadLibrary(string dllToLoad);

		[DllImport("kernel32", SetLastError=true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		private static extern bool FreeLibrary(IntPtr hModule);

		[DllImport("kernel32")]
		private static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

		private bool disposed;

		/// <summary>
		/// Opaque handle returned by the GetInterface export; it is the first argument to every
		/// other export.
		/// </summary>
		private IntPtr sessionmanagercommandsObj;

		private IntPtr sessionmanagercommandsDLL;

		/// <summary>
		/// Maps a property name to its managed handler, so each name holds at most one handler.
		/// </summary>
		private System.Collections.Hashtable hashEvents = new System.Collections.Hashtable();

		private static TerraExplorerX.SGWorld65 getSGWorld()
		{
			if (globe == null) {
				globe = (TerraExplorerX.SGWorld65)System.Activator.CreateInstance(System.Type.GetTypeFromCLSID(new Guid("3A4F9197-65A8-11D5-85C1-0001023952C1")));
			}

			return globe;
		}

		/// <summary>
		/// Export lookup uses the delegate type's name as the export name, so renaming a delegate
		/// type changes which export GetProcAddress searches for.
		/// </summary>
		private static string ExportName<T>() { return typeof(T).Name; }

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate IntPtr SessionManagerInterop_GetInterface(IntPtr contextName);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate void SessionManagerInterop_ReleaseInterface(IntPtr dll);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate IntPtr SessionManagerInterop_GetPropertyValue(IntPtr dll, IntPtr propertyName);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate void SessionManagerInterop_SetPropertyValue(IntPtr dll, IntPtr propertyName, IntPtr propertyvalue);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate void SessionManagerInterop_ClearPropertyValue(IntPtr dll, IntPtr propertyName);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate void SessionManagerInterop_FreeMemory(IntPtr value);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate void SessionManagerInterop_LogMessage(IntPtr dll, IntPtr message, int errorLevel);


		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void PropertyEventHandler(string propertyName);

		/// <summary>
		/// Signature of the callback native code invokes, receiving the property name as a pointer
		/// to a UTF-16 string.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void LocalPropertyEventHandler(IntPtr propertyName);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate void SessionManagerInterop_AttachPropertyEvent(IntPtr dll, IntPtr propertyName, [MarshalAs(UnmanagedType.FunctionPtr)] LocalPropertyEventHandler propertyEventHandler);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate void SessionManagerInterop_DetachPropertyEvent(IntPtr dll, IntPtr propertyName, [MarshalAs(UnmanagedType.FunctionPtr)] LocalPropertyEventHandler propertyEventHandler);

		/// <summary>
		/// Kept in a field for the object's lifetime so the delegate behind the function pointer
		/// given to native code is not collected while native code may still call it. The same
		/// instance is passed to attach and detach.
		/// </summary>
		private LocalPropertyEventHandler localPropertyHandler;

		/// <summary>
		/// Converts the native name and calls the registered handler; names with no entry in
		/// hashEvents are ignored.
		/// </summary>
		private void LocalPropertyHandler(IntPtr property)
		{
			string name = Marshal.PtrToStringUni(property);
			if (hashEvents.Contains(name)) {
				PropertyEventHandler handler = (PropertyEventHandler)hashEvents[name];
				handler(name);
			}
		}

		/// <summary>
		/// Example: when the file exists in the base directory, the full path is returned and
		/// strDLLPath is set to that directory, which later calls then reuse.
		/// </summary>
		public static string GetDLLPath(string _DLLname = "")
		{
			if (_DLLname.Length == 0) {
				_DLLname = strDLLName;
			}

			string strDllname = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,_DLLname);
			if (System.IO.File.Exists(strDllname)) {
				strDLLPath = AppDomain.CurrentDomain.BaseDirectory;

				return strDllname;
			}

			if (strDLLPath == null || strDLLPath.Length == 0) {
				strDLLPath = getSGWorld().Application.ExecutablePath;
			}
			
			strDllname = System.IO.Path.Combine(strDLLPath,_DLLname);
			if (System.IO.File.Exists(strDllname)) {
				return strDllname;
			}

			//return default without path
			return _DLLname;
		}

		/// <summary>
		/// The path is stored before LoadLibrary because GetDLLPath reads strDLLPath; an empty
		/// value makes it fall back to ExecutablePath when the file is not in the base directory.
		/// </summary>
		public SessionManagerInterop(string contextName = "", string _strDLLPath = "")
		{
			disposed = false;

			strDLLPath = _strDLLPath;
			localPropertyHandler = new LocalPropertyEventHandler(LocalPropertyHandler);

			//Load DLL
			sessionmanagercommandsDLL = LoadLibrary(GetDLLPath());

			//Create SessionManagerRemote object
			sessionmanagercommandsObj = GetInterface(contextName);
		}

		/// <summary>
		/// Calls Dispose, and Release checks the disposed flag, so an explicit Dispose followed by
		/// finalization releases only once.
		/// </summary>
		~SessionManagerInterop()
		{
			Dispose();
		}

		/// <summary>
		/// The native object is released before the library is freed, because the release export
		/// lives in that library and cannot be called once it is unloaded.
		/// </summary>
		private void Release()
		{
			if (!disposed) {
				ReleaseInterface();
				FreeLibrary(sessionmanagercommandsDLL);
			
				disposed = true;
			}
		}

		/// <summary>
		/// The context name buffer is freed right after the call, so native code must not keep that
		/// pointer.
		/// </summary>
		private IntPtr GetInterface(string contextName = "")
		{
			IntPtr funcPtr = GetProcAddress(sessionmanagercommandsDLL, ExportName<SessionManagerInterop_GetInterface>());

			IntPtr ptrContextName = Marshal.StringToHGlobalUni(contextName);
			SessionManagerInterop_GetInterface func = (SessionManagerInterop_GetInterface)Marshal.GetDelegateForFunctionPointer(funcPtr, typeof(SessionManagerInterop_GetInterface));
			IntPtr obj = func(ptrContextName);
			Marshal.FreeHGlobal(ptrContextName);

			return obj;
		}

		private void ReleaseInterface()
		{
			IntPtr funcPtr = GetProcAddress(sessionmanagercommandsDLL, ExportName<SessionManagerInterop_ReleaseInterface>());

			// Zero when the library or the export was missing at construction: there is nothing to release.
			if (funcPtr != IntPtr.Zero) {
				SessionManagerInterop_ReleaseInterface func = (SessionManagerInterop_ReleaseInterface)Marshal.GetDelegateForFunctionPointer(funcPtr, typeof(SessionManagerInterop_ReleaseInterface));
				func(sessionmanagercommandsObj);
			}
		}

		/// <summary>
		/// The returned string belongs to the library: it is copied into a managed string first,
		/// then handed back to the library's FreeMemory export instead of being freed with Marshal.
		/// </summary>
		public string GetPropertyValue(string propertyName)
		{
			string retVal="";

			IntPtr funcPtr = GetProcAddress(sessionmanagercommandsDLL, ExportName<SessionManagerInterop_GetPropertyValue>());

			IntPtr ptrPropertyName = Marshal.StringToHGlobalUni(propertyName);
			SessionManagerInterop_GetPropertyValue func = (SessionManagerInterop_GetPropertyValue)Marshal.GetDelegateForFunctionPointer(funcPtr, typeof(SessionManagerInterop_GetPropertyValue));
			IntPtr ptrBStr = func(sessionmanagercommandsObj, ptrPropertyName);
			retVal = Marshal.PtrToStringUni(ptrBStr);

			funcPtr = GetProcAddress(sessionmanagercommandsDLL, ExportName<SessionManagerInterop_FreeMemory>());
			SessionManagerInterop_FreeMemory funcFreeMemory = (SessionManagerInterop_FreeMemory)Marshal.GetDelegateForFunctionPointer(funcPtr, typeof(SessionManagerInterop_FreeMemory));
			funcFreeMemory(ptrBStr);

			Marshal.FreeHGlobal(ptrPropertyName);
			
			return retVal.ToString();
		}

		/// <summary>
		/// Both buffers are freed as soon as the export returns, so the native side must copy
		/// anything it keeps.
		/// </summary>
		public void SetPropertyValue(string propertyName, string propertyvalue)
		{
			IntPtr funcPtr = GetProcAddress(sessionmanagercommandsDLL, ExportName<SessionManagerInterop_SetPropertyValue>());

			IntPtr ptrPropertyName = Marshal.StringToHGlobalUni(propertyName);
			IntPtr ptrPropertyValue = Marshal.StringToHGlobalUni(propertyvalue);

			SessionManagerInterop_SetPropertyValue func = (SessionManagerInterop_SetPropertyValue)Marshal.GetDelegateForFunctionPointer(funcPtr, typeof(SessionManagerInterop_SetPropertyValue));
			func(sessionmanagercommandsObj, ptrPropertyName, ptrPropertyValue);

			Marshal.FreeHGlobal(ptrPropertyName);
			Marshal.FreeHGlobal(ptrPropertyValue);
		}

		public void ClearPropertyValue(string propertyName)
		{
			IntPtr funcPtr = GetProcAddress(sessionmanagercommandsDLL, ExportName<SessionManagerInterop_ClearPropertyValue>());
			IntPtr ptrPropertyName = Marshal.StringToHGlobalUni(propertyName);

			SessionManagerInterop_ClearPropertyValue func = (SessionManagerInterop_ClearPropertyValue)Marshal.GetDelegateForFunctionPointer(funcPtr, typeof(SessionManagerInterop_ClearPropertyValue));
			func(sessionmanagercommandsObj, ptrPropertyName);

			Marshal.FreeHGlobal(ptrPropertyName);
		}
			
		/// <summary>
		/// A name that is already attached is detached first, so Hashtable.Add does not throw on a
		/// duplicate key and native code does not hold two registrations for it. The handler is
		/// stored before the native attach, so a callback raised during attach already finds it.
		/// </summary>
		public void AttachPropertyEvent(string propertyName, PropertyEventHandler handler)
		{
			if (hashEvents.Contains(propertyName)) {
				DetachPropertyEvent(propertyName,(PropertyEventHandler)hashEvents[propertyName]);
			}

			IntPtr funcPtr = GetProcAddress(sessionmanagercommandsDLL, ExportName<SessionManagerInterop_AttachPropertyEvent>());
			IntPtr ptrPropertyName = Marshal.StringToHGlobalUni(propertyName);

			SessionManagerInterop_AttachPropertyEvent func = (SessionManagerInterop_AttachPropertyEvent)Marshal.GetDelegateForFunctionPointer(funcPtr, typeof(SessionManagerInterop_AttachPropertyEvent));

			hashEvents.Add(propertyName, handler);
			func(sessionmanagercommandsObj, ptrPropertyName, localPropertyHandler);

			Marshal.FreeHGlobal(ptrPropertyName);
		}

		/// <summary>
		/// Does nothing for a name with no entry; otherwise the entry is removed first, then native
		/// code is told using the same shared callback pointer that attach passed.
		/// </summary>
		public void DetachPropertyEvent(string propertyName, PropertyEventHandler handler)
		{
			if (hashEvents.Contains(propertyName)) {
				hashEvents.Remove(propertyName);

				IntPtr funcPtr = GetProcAddress(sessionmanagercommandsDLL, ExportName<SessionManagerInterop_DetachPropertyEvent>());
				IntPtr ptrPropertyName = Marshal.StringToHGlobalUni(propertyName);

				SessionManagerInterop_DetachPropertyEvent func = (SessionManagerInterop_DetachPropertyEvent)Marshal.GetDelegateForFunctionPointer(funcPtr, typeof(SessionManagerInterop_DetachPropertyEvent));
				func(sessionmanagercommandsObj, ptrPropertyName, localPropertyHandler);

				Marshal.FreeHGlobal(ptrPropertyName);
			}
		}

		/// <summary>
		/// The severity is passed as its int value, for example SL_WARNING as 15.
		/// </summary>
		public void LogMessage(string message, Severity errorLevel)
		{
			IntPtr funcPtr = GetProcAddress(sessionmanagercommandsDLL, ExportName<SessionManagerInterop_LogMessage>());
			IntPtr ptrMessage = Marshal.StringToHGlobalUni(message);

			SessionManagerInterop_LogMessage func = (SessionManagerInterop_LogMessage)Marshal.GetDelegateForFunctionPointer(funcPtr, typeof(SessionManagerInterop_LogMessage));
			func(sessionmanagercommandsObj, ptrMessage, (int)errorLevel);

			Marshal.FreeHGlobal(ptrMessage);
		}

		/// <summary>
		/// Calls after the first do nothing, because Release checks and sets the disposed flag.
		/// </summary>
		public void Dispose()
		{
			Release();
		}
	}
}
