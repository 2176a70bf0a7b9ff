/*
 * Turns PMI enum values (dimension subtypes, units, tolerances, roughness, datum targets, entity
 * types) into display strings, each with its own fallback text for unlisted values, and runs the
 * module's load and unload bookkeeping. A load error message lives in a GCHandle whose pointer
 * sits in the first 8 bytes of a native block. AllocErrorHandle must run before
 * SetLoadErrorMessage or GetLoadErrorMessage, and FreeErrorHandle must run last. LoadModuleOrThrow
 * increments pg before loading. OnAppDomainUnload and ReleaseOnUnloadFailure decrement it and call
 * abx() only when it reaches zero. The exit-list setup methods allocate a 32-slot buffer only
 * after AcquireHandleRef reports a stored value.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;

internal partial class GraphicalInteropUtil
{
	/// <summary>
	/// Matches each listed enum member by name; any other value returns "UNKNOWN".
	/// </summary>
	internal static string DimensionSubTypeName(SPAIopPMIDimensionSubType iDimSubType)
	{
		switch (iDimSubType)
		{
		case SPAIopPMIDimensionSubType.SPAIopPMIDimSubType_Distance:
			return "Distance";
		case SPAIopPMIDimensionSubType.SPAIopPMIDimSubType_DistanceOffset:
			return "DistanceOffset";
		case SPAIopPMIDimensionSubType.SPAIopPMIDimSubType_Length:
			return "Length";
		case SPAIopPMIDimensionSubType.SPAIopPMIDimSubType_Length_OR_Distance:
			return "Length_OR_Distance";
		case SPAIopPMIDimensionSubType.SPAIopPMIDimSubType_LengthCurvilinear:
			return "LengthCurvilinear";
		case SPAIopPMIDimensionSubType.SPAIopPMIDimSubType_Angle:
			return "Angle";
		case SPAIopPMIDimensionSubType.SPAIopPMIDimSubType_Radius:
			return "Radius";
		case SPAIopPMIDimensionSubType.SPAIopPMIDimSubType_RadiusTangent:
			return "RadiusTangent";
		case SPAIopPMIDimensionSubType.SPAIopPMIDimSubType_RadiusCylinder:
			return "RadiusCylinder";
		case SPAIopPMIDimensionSubType.SPAIopPMIDimSubType_RadiusEdge:
			return "RadiusEdge";
		case SPAIopPMIDimensionSubType.SPAIopPMIDimSubType_Diameter:
			return "Diameter";
		case SPAIopPMIDimensionSubType.SPAIopPMIDimSubType_DiameterTangent:
			return "DiameterTangent";
		case SPAIopPMIDimensionSubType.SPAIopPMIDimSubType_DiameterCylinder:
			return "DiameterCylinder";
		case SPAIopPMIDimensionSubType.SPAIopPMIDimSubType_DiameterEdge:
			return "DiameterEdge";
		case SPAIopPMIDimensionSubType.SPAIopPMIDimSubType_DiameterCone:
			return "DiameterCone";
		case SPAIopPMIDimensionSubType.SPAIopPMIDimSubType_Chamfer:
			return "Chamfer";
		case SPAIopPMIDimensionSubType.SPAIopPMIDimSubType_Slope:
			return "Slope";
		case SPAIopPMIDimensionSubType.SPAIopPMIDimSubType_DimGDT:
			return "DimGDT";
		case SPAIopPMIDimensionSubType.SPAIopPMIDimSubType_DimDatumFeature:
			return "DimDatumFeature";
		case SPAIopPMIDimensionSubType.SPAIopPMIDimSubType_DimDatumTarget:
			return "DimDatumTarget";
		case SPAIopPMIDimensionSubType.SPAIopPMIDimSubType_DimBalloon:
			return "DimBalloon";
		case SPAIopPMIDimensionSubType.SPAIopPMIDimSubType_No_Dim:
			return "No_Dim";
		case SPAIopPMIDimensionSubType.SPAIopPMIDimSubType_AngleArc:
			return "AngleArc";
		case SPAIopPMIDimensionSubType.SPAIopPMIDimSubType_LengthCircular:
			return "LengthCircular";
		case SPAIopPMIDimensionSubType.SPAIopPMIDimSubType_Fillet:
			return "Fillet";
		case SPAIopPMIDimensionSubType.SPAIopPMIDimSubType_CoordDimension_2D:
			return "CoordDimension_2D";
		case SPAIopPMIDimensionSubType.SPAIopPMIDimSubType_CoordDimension_3D:
			return "CoordDimension_3D";
		default:
			return "UNKNOWN";
		}
	}

	internal static string UnitName(SPAIopPMIUnit iUnit)
	{
		// Switches on the raw integer, so 1 gives "MM" and 14 gives "GRADE"; 0, negatives and
		// anything above 14 give "None".
		switch ((int)iUnit)
		{
		case 1:
			return "MM";
		case 2:
			return "INCH";
		case 3:
			return "METER";
		case 4:
			return "CM";
		case 5:
			return "KM";
		case 6:
			return "FOOT";
		case 7:
			return "F_I_F64";
		case 8:
			return "F_I_F16";
		case 9:
			return "F_I_DEC";
		case 10:
			return "DEGREE";
		case 11:
			return "MINUTE";
		case 12:
			return "SECOND";
		case 13:
			return "RADIAN";
		case 14:
			return "GRADE";
		default:
			return "None";
		}
	}

	internal static string ToleranceValueTypeName(SPAIopPMIToleranceValueType iToleranceValueType)
	{
		// Any unlisted value returns "UNKNOWN", which callers can tell apart from the listed
		// "None".
		switch (iToleranceValueType)
		{
		case SPAIopPMIToleranceValueType.SPAIopPMIToleranceValueType_None:
			return "None";
		case SPAIopPMIToleranceValueType.SPAIopPMIToleranceValueType_Diameter:
			return "Diameter";
		case SPAIopPMIToleranceValueType.SPAIopPMIToleranceValueType_Radius:
			return "Radius";
		case SPAIopPMIToleranceValueType.SPAIopPMIToleranceValueType_Spherical:
			return "Spherical";
		case SPAIopPMIToleranceValueType.SPAIopPMIToleranceValueType_Square:
			return "Square";
		default:
			return "UNKNOWN";
		}
	}

	internal static string ToleranceTypeName(SPAIopPMIToleranceType iToleranceType)
	{
		// Switches on the raw integer 1 to 17, so 10 gives "Location_TruePosition"; every other
		// value gives "UNKNOWN".
		switch ((int)iToleranceType)
		{
		case 1:
			return "Form_Straightness";
		case 2:
			return "Form_Flatness";
		case 3:
			return "Form_Circularity";
		case 4:
			return "Form_Cylindricity";
		case 5:
			return "Form_ProfileAnyLine";
		case 6:
			return "Form_ProfileAnySurface";
		case 7:
			return "Orientation_Parallelism";
		case 8:
			return "Orientation_Perpendicularity";
		case 9:
			return "Orientation_Angularity";
		case 10:
			return "Location_TruePosition";
		case 11:
			return "Location_Concentricity";
		case 12:
			return "Location_Coaxiality";
		case 13:
			return "Location_Symmetry";
		case 14:
			return "Location_PositionOfAnyLine";
		case 15:
			return "Location_PositionOfASurface";
		case 16:
			return "RunOut_Circular";
		case 17:
			return "RunOut_Total";
		default:
			return "UNKNOWN";
		}
	}

	internal static string RoughnessApplicabilityTypeName(SPAIopPMIRoughnessApplicabilityType iApplicabilityType)
	{
		// "UnSupported" is a listed member of its own, separate from the "UNKNOWN" returned for
		// unlisted values.
		switch (iApplicabilityType)
		{
		case SPAIopPMIRoughnessApplicabilityType.SPAIopPMIRoughnessApplicabilityType_UnSupported:
			return "UnSupported";
		case SPAIopPMIRoughnessApplicabilityType.SPAIopPMIRoughnessApplicabilityType_SpecifiedSurfaceOnly:
			return "SpecifiedSurfaceOnly";
		case SPAIopPMIRoughnessApplicabilityType.SPAIopPMIRoughnessApplicabilityType_AllPartSurfaces:
			return "AllPartSurfaces";
		case SPAIopPMIRoughnessApplicabilityType.SPAIopPMIRoughnessApplicabilityType_BasicSurface:
			return "BasicSurface";
		default:
			return "UNKNOWN";
		}
	}

	internal static string RoughnessObtentionTypeName(SPAIopPMIRoughnessObtentionType iObtentionType)
	{
		switch (iObtentionType)
		{
		case SPAIopPMIRoughnessObtentionType.SPAIopPMIRoughnessObtentionType_UnSupported:
			return "UnSupported";
		case SPAIopPMIRoughnessObtentionType.SPAIopPMIRoughnessObtentionType_NotDefined:
			return "NotDefined";
		case SPAIopPMIRoughnessObtentionType.SPAIopPMIRoughnessObtentionType_MachiningMandatory:
			return "MachiningMandatory";
		case SPAIopPMIRoughnessObtentionType.SPAIopPMIRoughnessObtentionType_MachiningForbidden:
			return "MachiningForbidden";
		default:
			return "UNKNOWN";
		}
	}

	internal static string ToleranceModifierName(SPAIopPMIToleranceModifier iZoneModifier)
	{
		// Unlisted values, 0 for example, return "NoModifier", which differs from the
		// "MaterialCondition_NoModifier" returned for 2.
		switch ((int)iZoneModifier)
		{
		case 1:
			return "MaterialCondition_Unsupported";
		case 2:
			return "MaterialCondition_NoModifier";
		case 3:
			return "MaterialCondition_Maximum";
		case 4:
			return "MaterialCondition_Least";
		case 5:
			return "MaterialCondition_RegardlessOfFeatureSize";
		case 6:
			return "TangentPlane_Unsupported";
		case 7:
			return "TangentPlane_NotTangent";
		case 8:
			return "TangentPlane_Tangent";
		case 9:
			return "FreeState_Unsupported";
		case 10:
			return "FreeState_Free";
		case 11:
			return "FreeState_NotFree";
		case 12:
			return "Statistical_Symbol";
		default:
			return "NoModifier";
		}
	}

	internal static string DatumTargetTypeName(SPAIopPMIDatumTargetType type)
	{
		// The fallback is "Unknown" in mixed case, unlike the "UNKNOWN" of the other lookups, so
		// string comparisons must match it exactly.
		switch (type)
		{
		case SPAIopPMIDatumTargetType.SPAIopPMIDatumTargetType_Point:
			return "Point";
		case SPAIopPMIDatumTargetType.SPAIopPMIDatumTargetType_Line:
			return "Line";
		case SPAIopPMIDatumTargetType.SPAIopPMIDatumTargetType_AreaCircular:
			return "AreaCircular";
		case SPAIopPMIDatumTargetType.SPAIopPMIDatumTargetType_AreaRectangular:
			return "AreaRectangular";
		case SPAIopPMIDatumTargetType.SPAIopPMIDatumTargetType_AreaFace:
			return "AreaFace";
		case SPAIopPMIDatumTargetType.SPAIopPMIDatumTargetType_Feature:
			return "Feature";
		case SPAIopPMIDatumTargetType.SPAIopPMIDatumTargetType_UserDefined:
			return "UserDefined";
		default:
			return "Unknown";
		}
	}

	internal static string EntityTypeName(SPAIopEntityType type)
	{
		// Unlike the other lookups, this returns the full prefixed member name, and
		// "SPAIopEntityType_Unknown" for unlisted values.
		switch (type)
		{
		case SPAIopEntityType.SPAIopEntityType_Original:
			return "SPAIopEntityType_Original";
		case SPAIopEntityType.SPAIopEntityType_Instance:
			return "SPAIopEntityType_Instance";
		case SPAIopEntityType.SPAIopEntityType_ACIS:
			return "SPAIopEntityType_ACIS";
		case SPAIopEntityType.SPAIopEntityType_CGM:
			return "SPAIopEntityType_CGM";
		case SPAIopEntityType.SPAIopEntityType_Parasolid:
			return "SPAIopEntityType_Parasolid";
		case SPAIopEntityType.SPAIopEntityType_Visu:
			return "SPAIopEntityType_Visu";
		case SPAIopEntityType.SPAIopEntityType_MfgFeature:
			return "SPAIopEntityType_MfgFeature";
		default:
			return "SPAIopEntityType_Unknown";
		}
	}

	internal static void ThrowNestedLoadException(Exception innerException, Exception nestedException)
	{
		// Always throws and never returns; nestedException may be null, as ReleaseOnUnloadFailure
		// passes for throws that are not Exception objects.
		throw new b.ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
	}

	internal static void ThrowLoadException(string errorMessage)
	{
		// Always throws, so code after a call to it is never reached.
		throw new b.ModuleLoadException(errorMessage);
	}

	internal static void ThrowLoadException(string errorMessage, Exception innerException)
	{
		throw new b.ModuleLoadException(errorMessage, innerException);
	}

	internal static void RegisterUnloadHandler(EventHandler handler)
	{
		// OnUnloadRegistrationFailed uses this to register OnAppDomainUnload.
		b.ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool __scrt_is_safe_for_managed_code()
	{
		uint num = __scrt_native_dllmain_reason;
		// Returns false when __scrt_native_dllmain_reason is 0 or 1 and true for every other
		// value.
		if (num == 0 || num == 1)
		{
			return false;
		}
		return true;
	}

	[SecuritySafeCritical]
	internal unsafe static int KeepAliveSentinel(void* cookie)
	{
		// Ignores cookie and always returns 0.
		GC.KeepAlive(int.MaxValue);
		return 0;
	}

	[SecuritySafeCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsNativeShutdownPending()
	{
		// True when abc() holds and pf is false, or when abd() holds, pl is false and the startup
		// state is uninitialized; OnNativeExit clears pf and pl, so afterwards only the calls and
		// the state decide.
		sbyte result = ((abc() && !pf) || (abd() && !pl && __scrt_current_native_startup_state == __scrt_native_startup_state.__scrt_native_startup_state_uninitialized)) ? ((sbyte)1) : ((sbyte)0);
		return result != 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsInitialized()
	{
		// Reports pd as it stands, with no other check.
		return pd;
	}

	internal static void ResetUnloadRegistered()
	{
		// With Phase at 0, OnAppDomainUnload does nothing.
		Phase = 0;
	}

	internal static void ResetExitGuard()
	{
		// Clearing ExitGuard re-arms the one-shot Interlocked.Exchange in OnAppDomainUnload, so
		// the next unload runs again.
		ExitGuard = 0;
	}

	internal static void ResetRegistrationPending()
	{
		IsCancelled = false;
	}

	internal static void ResetUnloadProgress()
	{
		// Each of these progress resets writes a default b.Progress over its field.
		ProgressFirst = default(b.Progress);
	}

	internal static void ResetLoaderProgress()
	{
		LoaderProgress = default(b.Progress);
	}

	internal static void ResetInitProgress()
	{
		InitProgress = default(b.Progress);
	}

	internal static void ResetRegistrationProgress()
	{
		ProgressTotal = default(b.Progress);
	}

	[SecuritySafeCritical]
	internal unsafe static void OnDefaultAppDomainInitFailed(b.LanguageSupport* n)
	{
		// The message is stored before abg() runs, so a later GetLoadErrorMessage on n returns
		// this text.
		SetLoadErrorMessage((fd*)n, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
		abg();
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void OnUnloadRegistrationFailed(b.LanguageSupport* n)
	{
		// The message is set before OnAppDomainUnload is registered, so n describes this stage if
		// loading fails from here on.
		SetLoadErrorMessage((fd*)n, "The C++ module failed to load during registration for the unload events.\n");
		RegisterUnloadHandler(OnAppDomainUnload);
	}

	[SecurityCritical]
	internal static void RunAppExitCallback()
	{
		_app_exit_callback();
	}

	[SecurityCritical]
	internal unsafe static int OnNativeExit(void* cookie)
	{
		// _exit_callback runs first. _cexit runs only while pi is set, and clearing pi and
		// resetting the startup state makes a second call skip it. Always returns 0.
		_exit_callback();
		pf = false;
		if (pi)
		{
			_cexit();
			__scrt_current_native_startup_state = __scrt_native_startup_state.__scrt_native_startup_state_uninitialized;
			pi = false;
		}
		pl = false;
		return 0;
	}

	[SecurityCritical]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[PrePrepareMethod]
	internal static void OnAppDomainUnload(object sender, EventArgs e)
	{
		// Runs only while Phase is nonzero, and once per guard: Interlocked.Exchange returns the
		// old value, so only the first caller sees 0. The decrement result is taken before the
		// callback runs, so with pg at 2 one unload leaves it at 1 and skips abx().
		if (Phase != 0 && Interlocked.Exchange(ref ExitGuard, 1) == 0)
		{
			bool num = Interlocked.Decrement(ref pg) == 0;
			RunAppExitCallback();
			if (num)
			{
				abx();
			}
		}
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal unsafe static void ReleaseOnUnloadFailure(b.LanguageSupport* n, Exception innerException)
	{
		try
		{
			// Does the same cleanup as OnAppDomainUnload but without the Phase or ExitGuard
			// checks; if the cleanup throws, the fault is wrapped with innerException and
			// rethrown.
			bool released = Interlocked.Decrement(ref pg) == 0;
			RunAppExitCallback();
			if (released)
			{
				abx();
			}
		}
		catch (Exception nestedException)
		{
			ThrowNestedLoadException(innerException, nestedException);
		}
		catch
		{
			ThrowNestedLoadException(innerException, null);
		}
	}

	[SecurityCritical]
	internal unsafe static b.LanguageSupport* InitializeHandleHolder(b.LanguageSupport* n)
	{
		// Stores a new GCHandle in the first 8 bytes of n; pair each call with FreeHandleHolder.
		AllocErrorHandle((fd*)n);
		return n;
	}

	[SecurityCritical]
	internal unsafe static void FreeHandleHolder(b.LanguageSupport* n)
	{
		FreeErrorHandle((fd*)n);
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal unsafe static void LoadModuleOrThrow(b.LanguageSupport* n)
	{
		bool flag = false;
		// The increment runs inside the finally of an empty try, so no thread abort can fall
		// between it and flag = true; flag then tells the catch whether the increment must be
		// undone.
		RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			SetLoadErrorMessage((fd*)n, "The C++ module failed to load.\n");
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
			}
			finally
			{
				Interlocked.Increment(ref pg);
				flag = true;
			}
			abu(n);
		}
		catch (Exception e)
		{
			// Undoes the increment, then throws with the message stored in n, which starts as the
			// generic text set above; if the undo itself throws, that nested exception escapes
			// instead.
			if (flag)
			{
				ReleaseOnUnloadFailure(n, e);
			}
			ThrowLoadException(GetLoadErrorMessage((fd*)n), e);
		}
		catch
		{
			if (flag)
			{
				ReleaseOnUnloadFailure(n, null);
			}
			ThrowLoadException(GetLoadErrorMessage((fd*)n), null);
		}
	}

	[SecuritySafeCritical]
	internal unsafe static string GetLoadErrorMessage(fd* n)
	{
		// Reads the first 8 bytes of n as a GCHandle pointer; this needs AllocErrorHandle before
		// it and no FreeErrorHandle yet, and returns null if no message was set.
		IntPtr target = new IntPtr(*(long*)n);
		GCHandle gCHandle = (GCHandle)target;
		return (string)gCHandle.Target;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static fd* SetLoadErrorMessage(fd* n, string t)
	{
		// Replaces the handle's target in place and returns n so calls can be chained.
		IntPtr target = new IntPtr(*(long*)n);
		GCHandle gCHandle = (GCHandle)target;
		gCHandle.Target = t;
		return n;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void FreeErrorHandle(fd* n)
	{
		// Frees the handle and zeroes the slot; after that, Get or Set on n would cast IntPtr.Zero
		// to a GCHandle, which throws.
		IntPtr target = new IntPtr(*(long*)n);
		GCHandle gCHandle = (GCHandle)target;
		gCHandle.Free();
		*(long*)n = 0L;
	}

	[DebuggerStepThrough]
	[SecuritySafeCritical]
	internal unsafe static fd* AllocErrorHandle(fd* n)
	{
		// Allocates a normal handle with a null target and stores its pointer as a 64-bit value in
		// the first 8 bytes of n.
		IntPtr value = (IntPtr)GCHandle.Alloc(null);
		*(long*)n = value.ToInt64();
		return n;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static ValueType GetStoredValue()
	{
		// Returns null when ExitListPointer is null; otherwise rebuilds the GCHandle from it and
		// returns it boxed.
		if (ExitListPointer != null)
		{
			IntPtr value = new IntPtr(ExitListPointer);
			return (ValueType)GCHandle.FromIntPtr(value);
		}
		return null;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static void SetStoredValue(object value)
	{
		// ExitListPointer is cleared before value goes to ack.
		ExitListPointer = null;
		ack(value);
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool HasStoredValue()
	{
		int num;
		// True exactly when acl() returns non-null.
		if (acl() == null)
		{
			num = 0;
		}
		else
		{
			num = 1;
		}
		return (byte)num != 0;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static void IncrementHandleRefCount()
	{
		// On the first acquisition, when no value is stored, a new object is stored and the count
		// restarts at 0, so the first call leaves 1 and the second leaves 2.
		if (!HasStoredValue())
		{
			SetStoredValue(new object());
			ExitListCount = 0;
		}
		ExitListCount++;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static void DecrementHandleRefCount()
	{
		ExitListCount--;
		// acm() runs only when the count reaches exactly 0.
		if (ExitListCount == 0)
		{
			acm();
		}
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool AcquireHandleRef()
	{
		// After counting the reference, reports whether a stored value now exists; the exit-list
		// setup methods rely on this.
		IncrementHandleRefCount();
		return HasStoredValue();
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static void ReleaseHandleRef()
	{
		DecrementHandleRefCount();
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static int _initatexit_m()
	{
		bool flag = true;
		int result = 0;
		// 256 bytes hold 32 eight-byte function pointers, so pz is 32; begin and end start equal,
		// marking an empty list. Returns 1 only when the buffer is allocated, otherwise 0.
		if (AcquireHandleRef() == flag)
		{
			IntPtr intPtr = Marshal.AllocHGlobal(256);
			py = (delegate*<void>*)EncodePointer(intPtr.ToPointer());
			qc = py;
			pz = 32uL;
			result = 1;
		}
		return result;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static int _initatexit_app_domain()
	{
		bool flag = true;
		// Same setup as _initatexit_m for the app-domain list, but returns 1 whether or not the
		// buffer was allocated.
		if (AcquireHandleRef() == flag)
		{
			IntPtr intPtr = Marshal.AllocHGlobal(256);
			__onexitbegin_app_domain = (delegate*<void>*)EncodePointer(intPtr.ToPointer());
			__onexitend_app_domain = __onexitbegin_app_domain;
			__exit_list_size_app_domain = 32uL;
		}
		return 1;
	}

	[DebuggerStepThrough]
	internal static ModuleHandle GetThisModuleHandle()
	{
		// Takes the handle of the module that contains b.ThisModule.
		return typeof(b.ThisModule).Module.ModuleHandle;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static delegate*<void*> ResolveFunctionPointer(delegate*<void*> methodToken)
	{
		ModuleHandle moduleHandle = GetThisModuleHandle();
		// The function pointer's numeric value is used as a metadata token, resolved in this
		// module, and the method's native entry address is returned.
		RuntimeMethodHandle runtimeMethodHandle = moduleHandle.ResolveMethodHandle((int)(nint)methodToken);
		IntPtr functionPointer = runtimeMethodHandle.GetFunctionPointer();
		return (delegate*<void*>)functionPointer.ToPointer();
	}
}
