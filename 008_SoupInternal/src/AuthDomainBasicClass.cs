/*
 * Mirrors the native basic auth domain class structure, whose only exposed field is the parent
 * auth domain class data. Owned handles free GLib-allocated memory, and unowned ones never free
 * it. Copy and UnownedCopy duplicate one structure's bytes. The array handles step through
 * contiguous structures of SizeOf<AuthDomainBasicClassData>() bytes.
 */
using System;
using System.Runtime.InteropServices;

namespace Soup.Internal
{
	[System.Runtime.Versioning.UnsupportedOSPlatform("OSX")]
	[System.Runtime.Versioning.UnsupportedOSPlatform("Windows")]
	public class AuthDomainBasicClass 
	{
	}
}

namespace Soup.Internal
{
	[System.Runtime.Versioning.UnsupportedOSPlatform("OSX")]
	[System.Runtime.Versioning.UnsupportedOSPlatform("Windows")]
	public abstract class AuthDomainBasicClassHandle : SafeHandle
	{
		public override sealed bool IsInvalid {
			get {
				return handle == IntPtr.Zero;
			}
		}

		protected AuthDomainBasicClassHandle(bool ownsHandle) : base(IntPtr.Zero, ownsHandle)
		{
		}
		
		/// <summary>
		/// Marshals the full structure out and returns its ParentClass field. Throws once the
		/// handle is closed or when it holds zero.
		/// </summary>
		public AuthDomainClassData GetParentClass()
		{
			if (IsClosed || IsInvalid)
				throw new System.InvalidOperationException("Handle is closed or invalid");

			return Marshal.PtrToStructure<AuthDomainBasicClassData>(handle).ParentClass;
		}

		/// <summary>
		/// Compares pointer values only, so handles of different ownership over one address are
		/// equal; GetHashCode matches this.
		/// </summary>
		public bool Equals(AuthDomainBasicClassHandle other)
		{
			if (other is null)
				return false;

			if (ReferenceEquals(this, other))
				return true;

			return handle.Equals(other.handle);
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(this, obj)) {
				return true;
			}
			return obj is AuthDomainBasicClassHandle other && Equals(other);
		}

		public override int GetHashCode()
		{
			return handle.GetHashCode();
		}
	}

	public class AuthDomainBasicClassUnownedHandle : AuthDomainBasicClassHandle
	{
		static AuthDomainBasicClassUnownedHandle? nullHandle = null;
		public static AuthDomainBasicClassUnownedHandle NullHandle {
			get {
				// Lazily creates one shared handle with a zero pointer, so IsInvalid is true for
				// it.
				return nullHandle ?? (nullHandle = new AuthDomainBasicClassUnownedHandle());
			}
		}

		internal AuthDomainBasicClassUnownedHandle()
			: base(false)
		{
		}

		public AuthDomainBasicClassUnownedHandle(nint ptr) : base(false)
		{
			SetHandle(ptr);
		}
		
		/// <summary>
		/// Memdup2 copies exactly one structure into new GLib memory, which the returned owned
		/// handle frees on release.
		/// </summary>
		public AuthDomainBasicClassOwnedHandle Copy()
		{
			int size = Marshal.SizeOf<AuthDomainBasicClassData>();
			return new AuthDomainBasicClassOwnedHandle(GLib.Functions.Memdup2(handle, (nuint)size));
		}
		
		/// <summary>
		/// Not reached in normal use, because SafeHandle only releases handles constructed with
		/// ownsHandle true.
		/// </summary>
		protected override bool ReleaseHandle()
		{
			throw new System.Exception("UnownedHandle must not be freed");
		}
	}

	public class AuthDomainBasicClassOwnedHandle : AuthDomainBasicClassHandle
	{
		internal AuthDomainBasicClassOwnedHandle()
			: base(true)
		{
		}

		public AuthDomainBasicClassOwnedHandle(nint ptr) : base(true)
		{
			SetHandle(ptr);
		}
		
		/// <summary>
		/// Allocates with GLib's Malloc so ReleaseHandle can free with GLib's Free. The block is
		/// filled from a default-constructed AuthDomainBasicClassData.
		/// </summary>
		public static AuthDomainBasicClassOwnedHandle Create() {		
			nint __handle = GLib.Functions.Malloc((nuint)Marshal.SizeOf<AuthDomainBasicClassData>());
			Marshal.StructureToPtr(new AuthDomainBasicClassData(), __handle, fDeleteOld: false);
			return new AuthDomainBasicClassOwnedHandle(__handle);
		}
		
		/// <summary>
		/// ptr must point to at least one structure's worth of writable memory. Its old contents
		/// are overwritten without being released.
		/// </summary>
		public void CopyTo(nint ptr)
		{
			Marshal.StructureToPtr(Marshal.PtrToStructure<AuthDomainBasicClassData>(handle), ptr, fDeleteOld: false);
		}
		
		public AuthDomainBasicClassUnownedHandle UnownedCopy()
		{
			int size = Marshal.SizeOf<AuthDomainBasicClassData>();
			return new AuthDomainBasicClassUnownedHandle(GLib.Functions.Memdup2(handle, (nuint)size));
		}
		
		protected override bool ReleaseHandle()
		{
			GLib.Functions.Free(handle);
			return true;
		}
	}

	public abstract class AuthDomainBasicClassArrayHandle : SafeHandle
	{
		public override sealed bool IsInvalid {
			get {
				return handle == IntPtr.Zero;
			}
		}

		protected AuthDomainBasicClassArrayHandle(bool ownsHandle) : base(IntPtr.Zero, ownsHandle)
		{
		}
	}

	public class AuthDomainBasicClassArrayUnownedHandle : AuthDomainBasicClassArrayHandle
	{
		static AuthDomainBasicClassArrayUnownedHandle? nullHandle = null;
		public static AuthDomainBasicClassArrayUnownedHandle NullHandle {
			get {
				return nullHandle ?? (nullHandle = new AuthDomainBasicClassArrayUnownedHandle());
			}
		}

		internal AuthDomainBasicClassArrayUnownedHandle()
			: base(false)
		{
		}

		int length;
		public AuthDomainBasicClassArrayUnownedHandle(nint ptr, int length) : base(false)
		{
			this.length = length;
			SetHandle(ptr);
		}

		public Soup.AuthDomainBasicClass[] ToArray(int length) {
			return ToNullableArray(length) ?? throw new InvalidOperationException("Handle is invalid");
		}

		/// <summary>
		/// Walks length structures from handle, advancing by the structure size each step; for
		/// length 2, elements sit at offsets 0 and size. Each is copied into owned memory before
		/// wrapping, so the array stays valid after this block is freed. An invalid handle yields
		/// null rather than an empty array.
		/// </summary>
		public Soup.AuthDomainBasicClass[]? ToNullableArray(int length) {
			if (IsInvalid)
				return null;

			Soup.AuthDomainBasicClass[] zutf8_arr = new Soup.AuthDomainBasicClass[length];
			var tmpPtr = handle;
			for (int i = 0; i < length; i++) {
				var uStr = new AuthDomainBasicClassUnownedHandle(tmpPtr);
				var oPtr = uStr.Copy();
				zutf8_arr[i] = new Soup.AuthDomainBasicClass(oPtr);

				tmpPtr = tmpPtr + System.Runtime.InteropServices.Marshal.SizeOf<AuthDomainBasicClassData>();
			}
			return zutf8_arr;
		}
		
		protected override bool ReleaseHandle()
		{
			throw new System.Exception("UnownedHandle must not be freed");
		}
	}

	public class AuthDomainBasicClassArrayOwnedHandle : AuthDomainBasicClassArrayHandle
	{
		AuthDomainBasicClassArrayOwnedHandle(nint ptr) : base(true)
		{
			SetHandle(ptr);
		}
		
		/// <summary>
		/// Allocates size * data.Length bytes with AllocHGlobal and copies each element's native
		/// structure into its slot. ReleaseHandle frees the block with FreeHGlobal to match.
		/// </summary>
		public static AuthDomainBasicClassArrayOwnedHandle Create(Soup.AuthDomainBasicClass[] data) {
			int size = Marshal.SizeOf<AuthDomainBasicClassData>();
			nint __handle = Marshal.AllocHGlobal(size * data.Length);
			var handle = __handle;
			for (int i = 0; i < data.Length; i++) {
				System.Runtime.InteropServices.Marshal.StructureToPtr(System.Runtime.InteropServices.Marshal.PtrToStructure<AuthDomainBasicClassData>(data[i].Handle.DangerousGetHandle()), handle, fDeleteOld: false);
				handle = handle + size;
			}
			return new AuthDomainBasicClassArrayOwnedHandle(__handle);
		}
		
		protected override bool ReleaseHandle()
		{
			Marshal.FreeHGlobal(handle);
			return true;
		}
	}
}
