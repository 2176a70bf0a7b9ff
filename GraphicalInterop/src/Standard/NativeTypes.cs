/*
 * Declares opaque fixed-size value types that mirror the byte sizes of native objects, plus a few
 * managed helpers used around them. Each struct has one private field, and its StructLayout Size
 * sets how many bytes managed code reserves, so pointers and embedded copies match the native
 * layout without exposing any members. LogScope ties a Microsoft.Extensions.Logging scope to
 * IDisposable, and NativeListNode.LinkTo forwards node linking to GraphicalInteropUtil. The
 * exception types describe C++ module load failures, and ModuleUninitializer runs the handlers
 * registered with it when the AppDomain unloads or the process exits.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Security;
using System.Threading;
using Standard;

/// <summary>
/// Size 56 reserves 56 bytes even though the one declared field takes only 8, so the struct matches
/// the native object's size without exposing any member.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 56)]
[NativeCppClass]
internal struct CATMathBox
{
	private long dummy;
}
/// <summary>
/// UnsafeValueType asks the runtime to guard stack copies of this 656-byte value against buffer
/// overruns; the nested ThrowSmartPtr is a separate 8-byte type.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 656)]
[UnsafeValueType]
[NativeCppClass]
internal struct CATError
{
	private long dummy;

	[StructLayout(LayoutKind.Sequential, Size = 8)]
	[NativeCppClass]
	[CLSCompliant(false)]
	public struct ThrowSmartPtr
	{
		private long dummy;
	}
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
internal struct CGMTessBody
{
	private long dummy;
}
/// <summary>
/// This struct uses a 4-byte int field rather than a long, so it and the next few int-based types
/// get 4-byte alignment.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 12)]
[NativeCppClass]
internal struct NativeSignalRecord
{
	private int dummy;
}
[StructLayout(LayoutKind.Sequential, Size = 36)]
[NativeCppClass]
internal struct NativeBucketBlock
{
	private int dummy;
}
[StructLayout(LayoutKind.Sequential, Size = 28)]
[NativeCppClass]
internal struct NativeWindowRecord
{
	private int dummy;
}
[StructLayout(LayoutKind.Sequential, Size = 20)]
[NativeCppClass]
internal struct NativeLabelBlock
{
	private int dummy;
}
[StructLayout(LayoutKind.Sequential, Size = 28)]
[NativeCppClass]
internal struct NativeLookupRecord
{
	private int dummy;
}
/// <summary>
/// Here Size equals the 8-byte field, so no bytes lie beyond it.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct CATUnicodeString
{
	private long dummy;
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
internal struct CATBody
{
	private long dummy;
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct CGMTessBodyEdgeSerializer
{
	private long dummy;
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[UnsafeValueType]
[NativeCppClass]
internal struct NativeStateBlock
{
	private long dummy;
}
[StructLayout(LayoutKind.Sequential, Size = 104)]
[NativeCppClass]
[UnsafeValueType]
internal struct CATSoftwareConfiguration
{
	private long dummy;
}
[StructLayout(LayoutKind.Sequential, Size = 12)]
[UnsafeValueType]
[NativeCppClass]
internal struct CATUnicodeChar
{
	private int dummy;
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal struct CGMContainer
{
	private long dummy;
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
internal struct CATPoint
{
	private long dummy;
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
internal struct CATCell
{
	private long dummy;
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
internal struct CATEdge
{
	private long dummy;
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
internal struct CATFace
{
	private long dummy;
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
internal struct CATCGMRefCounted
{
	private long dummy;
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal struct SPAIopCGMContainerImporter
{
	private long dummy;
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct ICLRRuntimeHost
{
	private long dummy;
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct CGMTessBodyFaceSerializer
{
	private long dummy;
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct ICorRuntimeHost
{
	private long dummy;
}
[StructLayout(LayoutKind.Sequential, Size = 64)]
[NativeCppClass]
internal struct EHExceptionRecord
{
	private long dummy;
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal struct SPAIopDocument
{
	private long dummy;
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal struct SPAIopDocumentInformation
{
	private long dummy;
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal struct SPAIopCGMEntity
{
	private long dummy;
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal struct SPAIopCGMContainerImportResult
{
	private long dummy;
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal struct SPAIopEntity
{
	private long dummy;
}
/// <summary>
/// Wraps a logger scope in IDisposable so callers can end it with a using block; the constructor
/// opens the scope and Dispose closes it.
/// </summary>
public class LogScope : IDisposable
{
	/// <summary>
	/// Holds whatever BeginScope returned; ReleaseScope skips the Dispose call when this is null.
	/// </summary>
	private IDisposable disposableScope;
	public LogScope(Microsoft.Extensions.Logging.ILogger logger, string message)
	{
		// The message becomes the scope state, so entries logged through this logger before
		// Dispose can carry it.
		disposableScope = logger.BeginScope<string>(message);
		GC.KeepAlive(this);
	}
	private void ReleaseScope()
	{
		IDisposable disposable = disposableScope;
		if (disposable != null)
		{
			disposable.Dispose();
		}
		GC.KeepAlive(this);
	}
	/// <summary>
	/// Only the disposing path ends the scope; when disposing is false nothing happens, because the
	/// instance holds no other resource.
	/// </summary>
	protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		if (disposing)
		{
			ReleaseScope();
		}
	}
	/// <summary>
	/// Dispose(true) ends the scope, and SuppressFinalize then tells the GC that no finalization is
	/// needed for this instance.
	/// </summary>
	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
		GC.KeepAlive(this);
	}
}
namespace Standard
{
	/// <summary>
	/// Opaque 32-byte list node whose only behaviour is being linked to another node through native
	/// code.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 32)]
	[UnsafeValueType]
	[NativeCppClass]
	internal struct NativeListNode
	{
		private long dummy;
		/// <summary>
		/// Links node to next through GraphicalInteropUtil.LinkNodes. A null node makes the call a
		/// no-op, while next is passed on as given, even when it is null.
		/// </summary>
		[SpecialName]
		public unsafe static void LinkTo(NativeListNode* node, NativeListNode* next)
		{
			if (node != null)
			{
				GraphicalInteropUtil.LinkNodes(node, next);
			}
		}
	}
}
/// <summary>
/// This type and the Native* types after it differ only in name and Size, so changing a Size
/// changes every pointer offset and copy that uses that type.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 35)]
[UnsafeValueType]
[NativeCppClass]
internal struct NativeTokenRecord
{
	private long dummy;
}
[StructLayout(LayoutKind.Sequential, Size = 36)]
[UnsafeValueType]
[NativeCppClass]
internal struct NativeCursorBlock
{
	private long dummy;
}
[StructLayout(LayoutKind.Sequential, Size = 37)]
[UnsafeValueType]
[NativeCppClass]
internal struct NativeNodeLink
{
	private long dummy;
}
[StructLayout(LayoutKind.Sequential, Size = 39)]
[UnsafeValueType]
[NativeCppClass]
internal struct NativePairRecord
{
	private long dummy;
}
[StructLayout(LayoutKind.Sequential, Size = 41)]
[UnsafeValueType]
[NativeCppClass]
internal struct NativeSpanBlock
{
	private long dummy;
}
[StructLayout(LayoutKind.Sequential, Size = 42)]
[UnsafeValueType]
[NativeCppClass]
internal struct NativeRangeRecord
{
	private long dummy;
}
[StructLayout(LayoutKind.Sequential, Size = 43)]
[UnsafeValueType]
[NativeCppClass]
internal struct NativeMarkerBlock
{
	private long dummy;
}
[StructLayout(LayoutKind.Sequential, Size = 44)]
[UnsafeValueType]
[NativeCppClass]
internal struct NativeOffsetRecord
{
	private long dummy;
}
[StructLayout(LayoutKind.Sequential, Size = 45)]
[UnsafeValueType]
[NativeCppClass]
internal struct NativeFrameBlock
{
	private long dummy;
}
[StructLayout(LayoutKind.Sequential, Size = 46)]
[UnsafeValueType]
[NativeCppClass]
internal struct NativeGroupRecord
{
	private long dummy;
}
[StructLayout(LayoutKind.Sequential, Size = 47)]
[UnsafeValueType]
[NativeCppClass]
internal struct NativeHandleBlock
{
	private long dummy;
}
[StructLayout(LayoutKind.Sequential, Size = 48)]
[UnsafeValueType]
[NativeCppClass]
internal struct NativeIndexRecord
{
	private long dummy;
}
[StructLayout(LayoutKind.Sequential, Size = 49)]
[UnsafeValueType]
[NativeCppClass]
internal struct NativeCounterBlock
{
	private long dummy;
}
[StructLayout(LayoutKind.Sequential, Size = 50)]
[UnsafeValueType]
[NativeCppClass]
internal struct NativeEntryRecord
{
	private long dummy;
}
[StructLayout(LayoutKind.Sequential, Size = 51)]
[UnsafeValueType]
[NativeCppClass]
internal struct NativeTableBlock
{
	private long dummy;
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
internal struct CATICGMObject
{
	private long dummy;
}
/// <summary>
/// Both list types share the same 104-byte size, but as separate types a pointer to one cannot be
/// passed where the other is expected.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 104)]
[NativeCppClass]
internal struct CATListPtrCATBody
{
	private long dummy;
}
[StructLayout(LayoutKind.Sequential, Size = 104)]
[NativeCppClass]
internal struct CATListPtrCATCell
{
	private long dummy;
}
[StructLayout(LayoutKind.Sequential, Size = 40)]
[NativeCppClass]
internal struct CATCGMTessellateParam
{
	private long dummy;
}
[StructLayout(LayoutKind.Sequential, Size = 80)]
[NativeCppClass]
internal struct CGMPart
{
	private long dummy;
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct CGMPropertyExaminer
{
	private long dummy;
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct IUnknown
{
	private long dummy;
}
namespace b
{
	/// <summary>
	/// Exception for a C++ module that fails to load. The public constructors forward to Exception,
	/// and the protected one restores the exception during deserialization.
	/// </summary>
	[Serializable]
	internal class ModuleLoadException : Exception
	{
		/// <summary>
		/// Message text for the case where handling the primary load failure itself throws.
		/// </summary>
		public const string Nested = "A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n";
		protected ModuleLoadException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
		public ModuleLoadException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
		public ModuleLoadException(string message)
			: base(message)
		{
		}
	}
	/// <summary>
	/// Load failure that carries two exceptions: the primary one as InnerException and a later one
	/// as NestedException. Both appear in ToString and survive serialization.
	/// </summary>
	[Serializable]
	internal class ModuleLoadExceptionHandlerException : ModuleLoadException
	{
		private Exception _nestedException;
		private const string formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";
		/// <summary>
		/// Reads the NestedException entry that GetObjectData writes, so the key string must stay
		/// the same in both methods.
		/// </summary>
		protected ModuleLoadExceptionHandlerException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			string name = "NestedException";
			Type typeFromHandle = typeof(Exception);
			NestedException = (Exception)info.GetValue(name, typeFromHandle);
			GC.KeepAlive(this);
		}
		public ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException)
			: base(message, innerException)
		{
			NestedException = nestedException;
		}
		public Exception NestedException
		{
			get
			{
				return _nestedException;
			}
			set
			{
				_nestedException = value;
			}
		}
		/// <summary>
		/// Builds the text from the runtime type, Message, the inner exception and the nested
		/// exception, replacing any null with an empty string. For example, with Message "load
		/// failed" and no nested exception, the text starts with a newline, then the type name and
		/// ": load failed", and ends with an empty nested section.
		/// </summary>
		public override string ToString()
		{
			string text = NestedException?.ToString() ?? string.Empty;
			object[] array = new object[4]
			{
				GetType(),
				null,
				null,
				null
			};
			object[] array2 = array;
			array2[1] = Message ?? string.Empty;
			array2[2] = InnerException?.ToString() ?? string.Empty;
			array2[3] = text;
			// The literal here equals formatString: {0} is the type, {1} the message, {2} the
			// primary exception text and {3} the nested exception text.
			string result = string.Format("\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n", array);
			GC.KeepAlive(this);
			return result;
		}
		/// <summary>
		/// Adds the nested exception after the base data, under the key that the serialization
		/// constructor reads.
		/// </summary>
		[SecurityCritical]
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			Exception nestedException = NestedException;
			Type typeFromHandle = typeof(Exception);
			info.AddValue("NestedException", nestedException, typeFromHandle);
			GC.KeepAlive(this);
		}
	}
	/// <summary>
	/// Process-wide stack of EventHandlers that run when the AppDomain unloads or the process
	/// exits; _ModuleUninitializer is the single instance, built by the static constructor.
	/// </summary>
	internal class ModuleUninitializer : Stack
	{
		/// <summary>
		/// Serializes AddHandler against the unload run across threads.
		/// </summary>
		private static object _lck;
		internal static ModuleUninitializer _ModuleUninitializer;
		[SecuritySafeCritical]
		internal void AddHandler(EventHandler handler)
		{
			bool lockTaken = false;
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
				RuntimeHelpers.PrepareConstrainedRegions();
				// Monitor.Enter sets lockTaken only once the lock is held, so the finally block
				// exits only a lock that was actually taken.
				Monitor.Enter(_lck, ref lockTaken);
				// Prepares the handler for use inside constrained execution regions before it is
				// stored.
				RuntimeHelpers.PrepareDelegate(handler);
				Push(handler);
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(_lck);
				}
			}
		}
		/// <summary>
		/// Creates the lock before the instance, so AddHandler always finds _lck set.
		/// </summary>
		[SecurityCritical]
		static ModuleUninitializer()
		{
			_lck = new object();
			_ModuleUninitializer = new ModuleUninitializer();
		}
		/// <summary>
		/// Subscribes the same method to both DomainUnload and ProcessExit.
		/// </summary>
		[SecuritySafeCritical]
		private ModuleUninitializer()
		{
			EventHandler eventHandler = SingletonDomainUnload;
			AppDomain.CurrentDomain.DomainUnload += eventHandler;
			AppDomain.CurrentDomain.ProcessExit += eventHandler;
		}
		/// <summary>
		/// Runs every registered handler with the event's source and arguments while holding the
		/// lock; the handlers remain on the stack afterwards.
		/// </summary>
		[SecurityCritical]
		[PrePrepareMethod]
		private void SingletonDomainUnload(object source, EventArgs arguments)
		{
			bool lockTaken = false;
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
				RuntimeHelpers.PrepareConstrainedRegions();
				Monitor.Enter(_lck, ref lockTaken);
				// A Stack enumerates from the top, so the newest handler runs first: if A is added
				// and then B, B runs before A. An exception thrown by a handler stops the loop and
				// leaves through the finally blocks.
				IEnumerator enumerator = GetEnumerator();
				try
				{
					while (enumerator.MoveNext())
					{
						((EventHandler)enumerator.Current).Invoke(source, arguments);
					}
				}
				finally
				{
					// The non-generic enumerator is checked at run time and disposed only if it
					// implements IDisposable.
					if (enumerator is IDisposable disposable)
					{
						disposable.Dispose();
					}
				}
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(_lck);
				}
			}
		}
	}
}
