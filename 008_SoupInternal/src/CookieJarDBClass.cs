/*
 * Reads and copies native CookieJarDBClassData structs through SafeHandle subclasses, following
 * the same pattern as the cookie jar class handles. The one accessor checks that the handle is
 * open and non-zero, marshals the whole struct, and returns its ParentClass field, which is itself
 * a CookieJarClassData. Unowned handles never free memory and become owned ones through Copy,
 * which duplicates the bytes with Memdup2. Owned handles allocate with GLib malloc and free with
 * GLib free. The array handle here is unowned and only reads elements out into managed wrappers.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Soup.Internal {

	/// <summary>
	/// The class has no members.
	/// </summary>
	[UnsupportedOSPlatform ("OSX"), UnsupportedOSPlatform ("Windows")]
	public class CookieJarDBClass
	{
	}

	[UnsupportedOSPlatform ("OSX"), UnsupportedOSPlatform ("Windows")]
	public abstract class CookieJarDBClassHandle : SafeHandle
	{
		public override sealed bool IsInvalid { get { return (handle == IntPtr.Zero); } }

		protected CookieJarDBClassHandle (bool ownsHandle) : base(IntPtr.Zero, ownsHandle)
		{
		}


		public CookieJarClassData GetParentClass()
		{
			// Throws before any read when the handle has been disposed or holds a zero pointer.
			if (IsClosed || IsInvalid)
				throw new InvalidOperationException("Handle is closed or invalid");

			// The parent struct comes back by value, so changing the returned copy does not touch
			// native memory.
			return Marshal.PtrToStructure<CookieJarDBClassData>(handle).ParentClass;
		}

		public bool Equals (CookieJarDBClassHandle? other)
		{
			if (other == null)
				return false;

			if (object.ReferenceEquals(this, other))
				return true;

			// Equality and hashing both use the pointer address, so they stay consistent with each
			// other.
			return handle.Equals (other.handle);
		}

		public override bool Equals (object obj)
		{
			return (ReferenceEquals(this, obj) || ((obj is CookieJarDBClassHandle o) && Equals (o)));
		}

		public override int GetHashCode ()
		{
			return handle.GetHashCode();
		}

	}

	public class CookieJarDBClassUnownedHandle : CookieJarDBClassHandle
	{
		static CookieJarDBClassUnownedHandle? nullHandle;

		/// <summary>
		/// Created on first use and shared, with a zero handle that IsInvalid reports as invalid.
		/// </summary>
		public new static CookieJarDBClassUnownedHandle NullHandle => nullHandle ??= new CookieJarDBClassUnownedHandle();

		internal CookieJarDBClassUnownedHandle () : base (false)
		{
		}

		public CookieJarDBClassUnownedHandle (IntPtr ptr) : base (false)
		{
			SetHandle (ptr);
		}

		public CookieJarDBClassOwnedHandle Copy ()
		{
			var size = Marshal.SizeOf<CookieJarDBClassData>();
			// The duplicate is owned, so its later GLib free matches the GLib allocation made by
			// Memdup2.
			return new CookieJarDBClassOwnedHandle (GLib.Functions.Memdup2(handle, (nuint) size));
		}

		protected override bool ReleaseHandle ()
		{
			throw new System.Exception ("UnownedHandle must not be freed");
		}
	}

	public class CookieJarDBClassOwnedHandle : CookieJarDBClassHandle
	{

		internal CookieJarDBClassOwnedHandle () : base (true)
		{
		}

		public CookieJarDBClassOwnedHandle (IntPtr ptr) : base (true)
		{
			SetHandle (ptr);
		}

		public static CookieJarDBClassOwnedHandle Create ()
		{
			// The GLib-malloc'd block is filled with a default struct at once, so no field holds
			// leftover heap bytes.
			var ptr = GLib.Functions.Malloc ((nuint) Marshal.SizeOf<CookieJarDBClassData>());
			Marshal.StructureToPtr(new CookieJarDBClassData(), ptr, false);
			return new CookieJarDBClassOwnedHandle (ptr);
		}

		public void CopyTo (IntPtr ptr)
		{
			// ptr must hold at least SizeOf<CookieJarDBClassData> bytes; the old contents at ptr
			// are overwritten without being released.
			Marshal.StructureToPtr(Marshal.PtrToStructure<CookieJarDBClassData>(handle), ptr, false);
		}

		public CookieJarDBClassUnownedHandle UnownedCopy ()
		{
			var size = Marshal.SizeOf<CookieJarDBClassData>();
			// The duplicate is wrapped without ownership, so this handle never frees it.
			return new CookieJarDBClassUnownedHandle (GLib.Functions.Memdup2(handle, (nuint) size));
		}

		protected override bool ReleaseHandle ()
		{
			GLib.Functions.Free (handle);
			return true;
		}

	}

	public abstract class CookieJarDBClassArrayHandle : SafeHandle
	{
		public override sealed bool IsInvalid { get { return (handle == IntPtr.Zero); } }

		protected CookieJarDBClassArrayHandle (bool ownsHandle) : base(IntPtr.Zero, ownsHandle)
		{
		}
	}

	public class CookieJarDBClassArrayUnownedHandle : CookieJarDBClassArrayHandle
	{
		static CookieJarDBClassArrayUnownedHandle? nullHandle;
		int length;

		public new static CookieJarDBClassArrayUnownedHandle NullHandle => nullHandle ??= new CookieJarDBClassArrayUnownedHandle();

		internal CookieJarDBClassArrayUnownedHandle () : base (false)
		{
		}

		public CookieJarDBClassArrayUnownedHandle (IntPtr ptr, int length) : base (false)
		{
			this.length = length;
			SetHandle (ptr);
		}

		public global::Soup.CookieJarDBClass[] ToArray (int length)
		{
			// Turns an invalid handle into an InvalidOperationException instead of returning null.
			return ToNullableArray(length) ?? throw new InvalidOperationException("Handle is invalid");
		}

		public global::Soup.CookieJarDBClass[]? ToNullableArray (int length)
		{
			if (IsInvalid)
				return null;

			var result = new global::Soup.CookieJarDBClass[length];
			var p = handle;
			// Elements are read at multiples of the marshalled struct size, e.g. offsets 0, S and
			// 2S for a length of 3, and the length argument is trusted as given.
			for (int i = 0; i < length; i++, p += Marshal.SizeOf<CookieJarDBClassData>())
			{
				// Each element is copied into an owned block before it goes into the managed
				// wrapper.
				var item = new CookieJarDBClassUnownedHandle(p).Copy();
				result[i] = new global::Soup.CookieJarDBClass(item);
			}
			return result;
		}

		protected override bool ReleaseHandle ()
		{
			// With ownsHandle false SafeHandle does not call this, so reaching it at all is
			// treated as an error.
			throw new System.Exception ("UnownedHandle must not be freed");
		}
	}
}
