/*
 * Reads and copies native CookieJarClassData structs through SafeHandle subclasses, singly and as
 * packed arrays. Each accessor on CookieJarClassHandle checks that the handle is open and
 * non-zero, marshals the whole struct into managed memory, and returns one field. Unowned handles
 * never free memory and can be turned into owned ones with Copy, which duplicates the bytes with
 * Memdup2. Owned handles allocate with GLib malloc, free with GLib free, and can also write their
 * struct into caller memory. The array handles follow the same split, but the owned array uses
 * HGlobal allocation instead.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Soup.Internal {

	/// <summary>
	/// The class has no members.
	/// </summary>
	[UnsupportedOSPlatform ("OSX"), UnsupportedOSPlatform ("Windows")]
	public class CookieJarClass
	{
	}

	[UnsupportedOSPlatform ("OSX"), UnsupportedOSPlatform ("Windows")]
	public abstract class CookieJarClassHandle : SafeHandle
	{
		public override sealed bool IsInvalid { get { return (handle == IntPtr.Zero); } }

		protected CookieJarClassHandle (bool ownsHandle) : base(IntPtr.Zero, ownsHandle)
		{
		}


		public GObject.Internal.ObjectClassData GetParentClass()
		{
			// Every accessor runs this check first, so reading from a disposed handle or a zero
			// pointer throws instead of dereferencing it.
			if (IsClosed || IsInvalid)
				throw new InvalidOperationException("Handle is closed or invalid");

			// Marshals the entire struct on each call just to return one field, so repeated getter
			// calls each pay for a full copy.
			return Marshal.PtrToStructure<CookieJarClassData>(handle).ParentClass;
		}


		public CookieJarClassData.SaveCallback GetSave()
		{
			if (IsClosed || IsInvalid)
				throw new InvalidOperationException("Handle is closed or invalid");

			// The callbacks come back as delegates marshalled from the function pointers stored in
			// the struct.
			return Marshal.PtrToStructure<CookieJarClassData>(handle).Save;
		}


		public CookieJarClassData.IsPersistentCallback GetIsPersistent()
		{
			if (IsClosed || IsInvalid)
				throw new InvalidOperationException("Handle is closed or invalid");

			return Marshal.PtrToStructure<CookieJarClassData>(handle).IsPersistent;
		}


		public CookieJarClassData.ChangedCallback GetChanged()
		{
			if (IsClosed || IsInvalid)
				throw new InvalidOperationException("Handle is closed or invalid");

			return Marshal.PtrToStructure<CookieJarClassData>(handle).Changed;
		}


		public IntPtr[] GetPadding()
		{
			if (IsClosed || IsInvalid)
				throw new InvalidOperationException("Handle is closed or invalid");

			// The array is a managed copy, so changing its elements does not write back to native
			// memory.
			return Marshal.PtrToStructure<CookieJarClassData>(handle).Padding;
		}

		public bool Equals (CookieJarClassHandle? other)
		{
			if (other == null)
				return false;

			if (object.ReferenceEquals(this, other))
				return true;

			// Handles are equal when they point at the same address; equal struct contents at
			// different addresses do not count.
			return handle.Equals (other.handle);
		}

		public override bool Equals (object obj)
		{
			return (ReferenceEquals(this, obj) || ((obj is CookieJarClassHandle o) && Equals (o)));
		}

		public override int GetHashCode ()
		{
			return handle.GetHashCode();
		}

	}

	public class CookieJarClassUnownedHandle : CookieJarClassHandle
	{
		static CookieJarClassUnownedHandle? nullHandle;

		/// <summary>
		/// Created on first use and shared, with a zero handle that IsInvalid reports as invalid.
		/// </summary>
		public new static CookieJarClassUnownedHandle NullHandle => nullHandle ??= new CookieJarClassUnownedHandle();

		internal CookieJarClassUnownedHandle () : base (false)
		{
		}

		public CookieJarClassUnownedHandle (IntPtr ptr) : base (false)
		{
			SetHandle (ptr);
		}

		public CookieJarClassOwnedHandle Copy ()
		{
			// Memdup2 copies exactly the marshalled size, and the owned handle that receives it
			// frees the copy with GLib free, matching the allocator.
			var size = Marshal.SizeOf<CookieJarClassData>();
			return new CookieJarClassOwnedHandle (GLib.Functions.Memdup2(handle, (nuint) size));
		}

		protected override bool ReleaseHandle ()
		{
			// With ownsHandle false SafeHandle does not call this, so reaching it at all is
			// treated as an error.
			throw new System.Exception ("UnownedHandle must not be freed");
		}
	}

	public class CookieJarClassOwnedHandle : CookieJarClassHandle
	{

		internal CookieJarClassOwnedHandle () : base (true)
		{
		}

		public CookieJarClassOwnedHandle (IntPtr ptr) : base (true)
		{
			SetHandle (ptr);
		}

		public static CookieJarClassOwnedHandle Create ()
		{
			// The block from GLib malloc is filled with a default struct at once, so no field
			// holds leftover heap bytes.
			var ptr = GLib.Functions.Malloc ((nuint) Marshal.SizeOf<CookieJarClassData>());
			Marshal.StructureToPtr(new CookieJarClassData(), ptr, false);
			return new CookieJarClassOwnedHandle (ptr);
		}

		public void CopyTo (IntPtr ptr)
		{
			// ptr must point at writable memory of at least SizeOf<CookieJarClassData> bytes; its
			// earlier contents are overwritten without being released.
			Marshal.StructureToPtr(Marshal.PtrToStructure<CookieJarClassData>(handle), ptr, false);
		}

		public CookieJarClassUnownedHandle UnownedCopy ()
		{
			var size = Marshal.SizeOf<CookieJarClassData>();
			// The duplicate is a separate block wrapped without ownership, so this handle never
			// frees it.
			return new CookieJarClassUnownedHandle (GLib.Functions.Memdup2(handle, (nuint) size));
		}

		protected override bool ReleaseHandle ()
		{
			// GLib free matches the GLib malloc in Create and the Memdup2 used by the unowned
			// Copy.
			GLib.Functions.Free (handle);
			return true;
		}

	}

	public abstract class CookieJarClassArrayHandle : SafeHandle
	{
		public override sealed bool IsInvalid { get { return (handle == IntPtr.Zero); } }

		protected CookieJarClassArrayHandle (bool ownsHandle) : base(IntPtr.Zero, ownsHandle)
		{
		}
	}

	public class CookieJarClassArrayUnownedHandle : CookieJarClassArrayHandle
	{
		static CookieJarClassArrayUnownedHandle? nullHandle;
		int length;

		public new static CookieJarClassArrayUnownedHandle NullHandle => nullHandle ??= new CookieJarClassArrayUnownedHandle();

		internal CookieJarClassArrayUnownedHandle () : base (false)
		{
		}

		public CookieJarClassArrayUnownedHandle (IntPtr ptr, int length) : base (false)
		{
			this.length = length;
			SetHandle (ptr);
		}

		public global::Soup.CookieJarClass[] ToArray (int length)
		{
			// Turns an invalid handle into an InvalidOperationException instead of returning null.
			return ToNullableArray(length) ?? throw new InvalidOperationException("Handle is invalid");
		}

		public global::Soup.CookieJarClass[]? ToNullableArray (int length)
		{
			if (IsInvalid)
				return null;

			var result = new global::Soup.CookieJarClass[length];
			var p = handle;
			// The pointer steps by the marshalled struct size, e.g. with size S the third element
			// is read at offset 2S; the length argument is not checked against the native block.
			for (int i = 0; i < length; i++, p += Marshal.SizeOf<CookieJarClassData>())
			{
				// Each element is copied into its own GLib block before it is wrapped, so the
				// result does not point into the source array.
				var item = new CookieJarClassUnownedHandle(p).Copy();
				result[i] = new global::Soup.CookieJarClass(item);
			}
			return result;
		}

		protected override bool ReleaseHandle ()
		{
			throw new System.Exception ("UnownedHandle must not be freed");
		}
	}

	public class CookieJarClassArrayOwnedHandle : CookieJarClassArrayHandle
	{
		CookieJarClassArrayOwnedHandle(IntPtr ptr) : base (true)
		{
			SetHandle (ptr);
		}

		public static CookieJarClassArrayOwnedHandle Create (global::Soup.CookieJarClass[] data)
		{
			var size = Marshal.SizeOf<CookieJarClassData>();
			// A single HGlobal block holds every element back to back; an empty input makes a
			// zero-byte request.
			var ptr = Marshal.AllocHGlobal(size * data.Length);
			var p = ptr;
			for (int i = 0; i < data.Length; i++, p += size)
				Marshal.StructureToPtr(Marshal.PtrToStructure<CookieJarClassData>(data[i].Handle.DangerousGetHandle()), p, false);
			return new CookieJarClassArrayOwnedHandle(ptr);
		}

		protected override bool ReleaseHandle ()
		{
			// FreeHGlobal pairs with the AllocHGlobal in Create and must not be used on
			// GLib-allocated blocks.
			Marshal.FreeHGlobal (handle);
			return true;
		}
	}
}
