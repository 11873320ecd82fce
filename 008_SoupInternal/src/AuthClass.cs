/*
 * Wraps a native auth class structure in SafeHandle types so managed code can read its fields.
 * Owned handles free their memory with GLib's free, and unowned handles never free it. Copy and
 * UnownedCopy switch between the two by duplicating the bytes. The array handles treat a pointer
 * as back-to-back structures of SizeOf<AuthClassData>() bytes each. They either copy those
 * structures out into separate objects or pack managed objects into one newly allocated block.
 */
using System;
using System.Runtime.InteropServices;

namespace Soup.Internal
{
	[System.Runtime.Versioning.UnsupportedOSPlatform("OSX")]
	[System.Runtime.Versioning.UnsupportedOSPlatform("Windows")]
	public abstract class AuthClassHandle : SafeHandle
	{
		/// <summary>
		/// A zero pointer is the only invalid value, so NullHandle and handles made with the
		/// parameterless constructors report invalid.
		/// </summary>
		public override sealed bool IsInvalid {
			get {
				return handle == IntPtr.Zero;
			}
		}

		protected AuthClassHandle(bool ownsHandle) : base(IntPtr.Zero, ownsHandle)
		{
		}
		
		/// <summary>
		/// Each getter checks the handle first and throws if it is closed or zero. It then marshals
		/// the whole structure out of native memory and returns one field of that copy, so later
		/// changes to native memory are not seen.
		/// </summary>
		public GObject.Internal.ObjectClassData GetParentClass()
		{
			if (IsClosed || IsInvalid)
				throw new System.InvalidOperationException("Handle is closed or invalid");

			return Marshal.PtrToStructure<AuthClassData>(handle).ParentClass;
		}

		public nint GetSchemeName()
		{
			if (IsClosed || IsInvalid)
				throw new System.InvalidOperationException("Handle is closed or invalid");

			return Marshal.PtrToStructure<AuthClassData>(handle).SchemeName;
		}

		public uint GetStrength()
		{
			if (IsClosed || IsInvalid)
				throw new System.InvalidOperationException("Handle is closed or invalid");

			return Marshal.PtrToStructure<AuthClassData>(handle).Strength;
		}

		public Soup.Internal.AuthClassData.UpdateCallback GetUpdate()
		{
			if (IsClosed || IsInvalid)
				throw new System.InvalidOperationException("Handle is closed or invalid");

			return Marshal.PtrToStructure<AuthClassData>(handle).Update;
		}

		public Soup.Internal.AuthClassData.GetProtectionSpaceCallback GetGetProtectionSpace()
		{
			if (IsClosed || IsInvalid)
				throw new System.InvalidOperationException("Handle is closed or invalid");

			return Marshal.PtrToStructure<AuthClassData>(handle).GetProtectionSpace;
		}

		public Soup.Internal.AuthClassData.AuthenticateCallback GetAuthenticate()
		{
			if (IsClosed || IsInvalid)
				throw new System.InvalidOperationException("Handle is closed or invalid");

			return Marshal.PtrToStructure<AuthClassData>(handle).Authenticate;
		}

		public Soup.Internal.AuthClassData.IsAuthenticatedCallback GetIsAuthenticated()
		{
			if (IsClosed || IsInvalid)
				throw new System.InvalidOperationException("Handle is closed or invalid");

			return Marshal.PtrToStructure<AuthClassData>(handle).IsAuthenticated;
		}

		public Soup.Internal.AuthClassData.GetAuthorizationCallback GetGetAuthorization()
		{
			if (IsClosed || IsInvalid)
				throw new System.InvalidOperationException("Handle is closed or invalid");

			return Marshal.PtrToStructure<AuthClassData>(handle).GetAuthorization;
		}

		public Soup.Internal.AuthClassData.IsReadyCallback GetIsReady()
		{
			if (IsClosed || IsInvalid)
				throw new System.InvalidOperationException("Handle is closed or invalid");

			return Marshal.PtrToStructure<AuthClassData>(handle).IsReady;
		}

		public Soup.Internal.AuthClassData.CanAuthenticateCallback GetCanAuthenticate()
		{
			if (IsClosed || IsInvalid)
				throw new System.InvalidOperationException("Handle is closed or invalid");

			return Marshal.PtrToStructure<AuthClassData>(handle).CanAuthenticate;
		}

		public nint[] GetPadding() {
			if (IsClosed || IsInvalid)
				throw new System.InvalidOperationException("Handle is closed or invalid");

			return Marshal.PtrToStructure<AuthClassData>(handle).Padding;
		}

		/// <summary>
		/// Equality compares pointer values and ignores ownership, so an owned and an unowned
		/// handle over the same address are equal. GetHashCode uses the same pointer, so it stays
		/// consistent with Equals.
		/// </summary>
		public bool Equals(AuthClassHandle other)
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
			return obj is AuthClassHandle other && Equals(other);
		}

		public override int GetHashCode()
		{
			return handle.GetHashCode();
		}
	}

	public class AuthClassUnownedHandle : AuthClassHandle
	{
		/// <summary>
		/// Created on first access and then reused; it holds a zero pointer.
		/// </summary>
		static AuthClassUnownedHandle? nullHandle = null;
		public static AuthClassUnownedHandle NullHandle {
			get {
				return nullHandle ?? (nullHandle = new AuthClassUnownedHandle());
			}
		}

		internal AuthClassUnownedHandle()
			: base(false)
		{
		}

		public AuthClassUnownedHandle(nint ptr) : base(false)
		{
			SetHandle(ptr);
		}
		
		/// <summary>
		/// Memdup2 duplicates exactly one structure into new GLib memory that the returned owned
		/// handle frees, so the copy outlives the memory this handle views.
		/// </summary>
		public AuthClassOwnedHandle Copy()
		{
			int size = Marshal.SizeOf<AuthClassData>();
			return new AuthClassOwnedHandle(GLib.Functions.Memdup2(handle, (nuint)size));
		}
		
		/// <summary>
		/// SafeHandle only releases handles built with ownsHandle true, and unowned handles pass
		/// false, so this is not reached in normal disposal.
		/// </summary>
		protected override bool ReleaseHandle()
		{
			throw new System.Exception("UnownedHandle must not be freed");
		}
	}

	public class AuthClassOwnedHandle : AuthClassHandle
	{
		internal AuthClassOwnedHandle()
			: base(true)
		{
		}

		public AuthClassOwnedHandle(nint ptr) : base(true)
		{
			SetHandle(ptr);
		}
		
		/// <summary>
		/// Allocates one structure with GLib's Malloc, so ReleaseHandle can free it with GLib's
		/// Free. The block is filled from a default AuthClassData; fDeleteOld is false because
		/// fresh memory holds nothing to release.
		/// </summary>
		public static AuthClassOwnedHandle Create() {		
			nint __handle = GLib.Functions.Malloc((nuint)Marshal.SizeOf<AuthClassData>());
			Marshal.StructureToPtr(new AuthClassData(), __handle, fDeleteOld: false);
			return new AuthClassOwnedHandle(__handle);
		}
		
		/// <summary>
		/// ptr must point to at least SizeOf&lt;AuthClassData&gt;() writable bytes. Its previous
		/// contents are overwritten without being released.
		/// </summary>
		public void CopyTo(nint ptr)
		{
			Marshal.StructureToPtr(Marshal.PtrToStructure<AuthClassData>(handle), ptr, fDeleteOld: false);
		}
		
		public AuthClassUnownedHandle UnownedCopy()
		{
			int size = Marshal.SizeOf<AuthClassData>();
			return new AuthClassUnownedHandle(GLib.Functions.Memdup2(handle, (nuint)size));
		}
		
		protected override bool ReleaseHandle()
		{
			GLib.Functions.Free(handle);
			return true;
		}
	}

	public abstract class AuthClassArrayHandle : SafeHandle
	{
		public override sealed bool IsInvalid {
			get {
				return handle == IntPtr.Zero;
			}
		}

		protected AuthClassArrayHandle(bool ownsHandle) : base(IntPtr.Zero, ownsHandle)
		{
		}
	}

	public class AuthClassArrayUnownedHandle : AuthClassArrayHandle
	{
		static AuthClassArrayUnownedHandle? nullHandle = null;
		public static AuthClassArrayUnownedHandle NullHandle {
			get {
				return nullHandle ?? (nullHandle = new AuthClassArrayUnownedHandle());
			}
		}

		internal AuthClassArrayUnownedHandle()
			: base(false)
		{
		}

		int length;
		public AuthClassArrayUnownedHandle(nint ptr, int length) : base(false)
		{
			this.length = length;
			SetHandle(ptr);
		}

		public Soup.AuthClass[] ToArray(int length) {
			return ToNullableArray(length) ?? throw new InvalidOperationException("Handle is invalid");
		}

		/// <summary>
		/// Element i starts at handle + i * SizeOf&lt;AuthClassData&gt;(); with length 3 the loop
		/// reads offsets 0, size and 2 * size. Each element is copied into owned memory before
		/// wrapping, so the returned objects do not depend on this block. An invalid handle yields
		/// null rather than an empty array.
		/// </summary>
		public Soup.AuthClass[]? ToNullableArray(int length) {
			if (IsInvalid)
				return null;

			Soup.AuthClass[] zutf8_arr = new Soup.AuthClass[length];
			var tmpPtr = handle;
			for (int i = 0; i < length; i++) {
				var uStr = new AuthClassUnownedHandle(tmpPtr);
				var oPtr = uStr.Copy();
				zutf8_arr[i] = new Soup.AuthClass(oPtr);

				tmpPtr = tmpPtr + System.Runtime.InteropServices.Marshal.SizeOf<AuthClassData>();
			}
			return zutf8_arr;
		}
		
		protected override bool ReleaseHandle()
		{
			throw new System.Exception("UnownedHandle must not be freed");
		}
	}

	public class AuthClassArrayOwnedHandle : AuthClassArrayHandle
	{
		AuthClassArrayOwnedHandle(nint ptr) : base(true)
		{
			SetHandle(ptr);
		}
		
		/// <summary>
		/// Allocates data.Length * size contiguous bytes and copies each element's current native
		/// structure into its slot at offset i * size; two elements land at offsets 0 and size.
		/// </summary>
		public static AuthClassArrayOwnedHandle Create(Soup.AuthClass[] data) {
			int size = Marshal.SizeOf<AuthClassData>();
			nint __handle = Marshal.AllocHGlobal(size * data.Length);
			var handle = __handle;
			for (int i = 0; i < data.Length; i++) {
				System.Runtime.InteropServices.Marshal.StructureToPtr(System.Runtime.InteropServices.Marshal.PtrToStructure<AuthClassData>(data[i].Handle.DangerousGetHandle()), handle, fDeleteOld: false);
				handle = handle + size;
			}
			return new AuthClassArrayOwnedHandle(__handle);
		}
		
		/// <summary>
		/// Uses FreeHGlobal because Create allocated with AllocHGlobal rather than GLib's
		/// allocator.
		/// </summary>
		protected override bool ReleaseHandle()
		{
			Marshal.FreeHGlobal(handle);
			return true;
		}
	}
}
