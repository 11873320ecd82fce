/*
 * Manages native memory that holds ContentSnifferClassData structs, either one at a time or as a
 * packed array, through SafeHandle subclasses that differ in who frees the memory. The owned
 * single-struct handle allocates with GLib malloc and frees with GLib free, and its copy helpers
 * either marshal the struct into caller memory or duplicate it byte for byte with Memdup2. The
 * unowned array handle walks a native block element by element and builds managed ContentSniffer
 * class wrappers from copies. The owned array handle allocates and frees with the HGlobal
 * allocator instead, so blocks from the two allocators must never be released through the other's
 * handle.
 */
using System;
using System.Runtime.InteropServices;

#nullable enable

namespace Soup.Internal
{

	public class ContentSnifferClassOwnedHandle : ContentSnifferClassHandle
	{
		/// <summary>
		/// Passes true so SafeHandle calls ReleaseHandle, and so GLib free, when this handle is
		/// disposed or finalized.
		/// </summary>
		internal ContentSnifferClassOwnedHandle () : base (true)
		{
		}

		public ContentSnifferClassOwnedHandle (IntPtr ptr) : base (true)
		{
			SetHandle (ptr);
		}

		public static ContentSnifferClassOwnedHandle Create ()
		{
			// The block is sized from the managed layout of ContentSnifferClassData, so it matches
			// what StructureToPtr writes next.
			var ptr = GLib.Functions.Malloc ((nuint) Marshal.SizeOf<ContentSnifferClassData>());
			// fDeleteOld is false because the freshly malloc'd block holds no earlier struct whose
			// fields could be released.
			Marshal.StructureToPtr(new ContentSnifferClassData(), ptr, false);
			return new ContentSnifferClassOwnedHandle (ptr);
		}

		public void CopyTo (IntPtr ptr)
		{
			// Marshals the whole struct out of this block and back into ptr, which must point at
			// writable memory of at least SizeOf<ContentSnifferClassData> bytes; whatever ptr held
			// before is overwritten without being released.
			Marshal.StructureToPtr(Marshal.PtrToStructure<ContentSnifferClassData>(handle), ptr, false);
		}

		public ContentSnifferClassUnownedHandle UnownedCopy ()
		{
			var size = Marshal.SizeOf<ContentSnifferClassData>();
			// Memdup2 makes a separate byte-for-byte block; the returned handle does not own it,
			// so disposing that handle never frees the duplicate.
			return new ContentSnifferClassUnownedHandle (GLib.Functions.Memdup2(handle, (nuint) size));
		}

		protected override bool ReleaseHandle ()
		{
			GLib.Functions.Free (handle);
			return true;
		}
	}

	public abstract class ContentSnifferClassArrayHandle : SafeHandle
	{
		/// <summary>
		/// A zero pointer is the only invalid value, which is also the starting value set by the
		/// constructor below.
		/// </summary>
		public override sealed bool IsInvalid { get { return (handle == IntPtr.Zero); } }

		protected ContentSnifferClassArrayHandle (bool ownsHandle) : base(IntPtr.Zero, ownsHandle)
		{
		}
	}

	public class ContentSnifferClassArrayUnownedHandle : ContentSnifferClassArrayHandle
	{
		static ContentSnifferClassArrayUnownedHandle? nullHandle;
		int length;

		/// <summary>
		/// Created on first use and then shared; its handle stays IntPtr.Zero, so IsInvalid is true
		/// and ToNullableArray returns null for it.
		/// </summary>
		public new static ContentSnifferClassArrayUnownedHandle NullHandle => nullHandle ??= new ContentSnifferClassArrayUnownedHandle();

		internal ContentSnifferClassArrayUnownedHandle () : base (false)
		{
		}

		public ContentSnifferClassArrayUnownedHandle (IntPtr ptr, int length) : base (false)
		{
			this.length = length;
			SetHandle (ptr);
		}

		public global::Soup.ContentSnifferClass[] ToArray (int length)
		{
			// Turns the invalid-handle null from ToNullableArray into an
			// InvalidOperationException, so callers get either a full array or an exception.
			return ToNullableArray(length) ?? throw new InvalidOperationException("Handle is invalid");
		}

		public global::Soup.ContentSnifferClass[]? ToNullableArray (int length)
		{
			if (IsInvalid)
				return null;

			var result = new global::Soup.ContentSnifferClass[length];
			var p = handle;
			// The pointer steps by the marshalled struct size, so with a 16-byte struct and length
			// 3 the elements are read at offsets 0, 16 and 32; the length argument is trusted and
			// not checked against the native block.
			for (int i = 0; i < length; i++, p += Marshal.SizeOf<ContentSnifferClassData>())
			{
				// Each element address is wrapped without ownership and Copy is called on it; the
				// copy, not the array slot itself, goes into the managed wrapper.
				var item = new ContentSnifferClassUnownedHandle(p).Copy();
				result[i] = new global::Soup.ContentSnifferClass(item);
			}
			return result;
		}

		protected override bool ReleaseHandle ()
		{
			// Because the handle is built with ownsHandle false, SafeHandle does not call this on
			// dispose or finalize; reaching it at all is treated as an error.
			throw new System.Exception ("UnownedHandle must not be freed");
		}
	}

	public class ContentSnifferClassArrayOwnedHandle : ContentSnifferClassArrayHandle
	{
		ContentSnifferClassArrayOwnedHandle(IntPtr ptr) : base (true)
		{
			SetHandle (ptr);
		}

		public static ContentSnifferClassArrayOwnedHandle Create (global::Soup.ContentSnifferClass[] data)
		{
			var size = Marshal.SizeOf<ContentSnifferClassData>();
			// Allocates one contiguous block for every element, e.g. 3 elements of a 16-byte
			// struct give 48 bytes; an empty input gives a zero-byte request.
			var ptr = Marshal.AllocHGlobal(size * data.Length);
			var p = ptr;
			for (int i = 0; i < data.Length; i++, p += size)
				Marshal.StructureToPtr(Marshal.PtrToStructure<ContentSnifferClassData>(data[i].Handle.DangerousGetHandle()), p, false);
			return new ContentSnifferClassArrayOwnedHandle(ptr);
		}

		protected override bool ReleaseHandle ()
		{
			// FreeHGlobal pairs with the AllocHGlobal in Create, not with the GLib allocator used
			// for single structs.
			Marshal.FreeHGlobal (handle);
			return true;
		}
	}
}
