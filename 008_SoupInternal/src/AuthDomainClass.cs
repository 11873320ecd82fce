/*
 * Reads the fields of the native auth domain class structure through SafeHandle wrappers. These
 * are the parent object class, the accepts, challenge and check-password function pointers, and
 * the padding. Owned and unowned variants differ only in whether the memory is freed. Copy
 * duplicates one structure into memory that the owned handle frees.
 */
using System;
using System.Runtime.InteropServices;

namespace Soup.Internal
{
	[System.Runtime.Versioning.UnsupportedOSPlatform("OSX")]
	[System.Runtime.Versioning.UnsupportedOSPlatform("Windows")]
	public class AuthDomainClass 
	{
	}
}

namespace Soup.Internal
{
	[System.Runtime.Versioning.UnsupportedOSPlatform("OSX")]
	[System.Runtime.Versioning.UnsupportedOSPlatform("Windows")]
	public abstract class AuthDomainClassHandle : SafeHandle
	{
		public override sealed bool IsInvalid {
			get {
				return handle == IntPtr.Zero;
			}
		}

		protected AuthDomainClassHandle(bool ownsHandle) : base(IntPtr.Zero, ownsHandle)
		{
		}
		
		public GObject.Internal.ObjectClassData GetParentClass()
		{
			if (IsClosed || IsInvalid)
				throw new System.InvalidOperationException("Handle is closed or invalid");

			return Marshal.PtrToStructure<AuthDomainClassData>(handle).ParentClass;
		}

		/// <summary>
		/// Each accessor validates the handle, copies the whole structure out of native memory and
		/// returns one field. The function pointers come back as delegates reflecting the table at
		/// the moment of the call.
		/// </summary>
		public Soup.Internal.AuthDomainClassData.AcceptsCallback GetAccepts()
		{
			if (IsClosed || IsInvalid)
				throw new System.InvalidOperationException("Handle is closed or invalid");

			return Marshal.PtrToStructure<AuthDomainClassData>(handle).Accepts;
		}

		public Soup.Internal.AuthDomainClassData.ChallengeCallback GetChallenge()
		{
			if (IsClosed || IsInvalid)
				throw new System.InvalidOperationException("Handle is closed or invalid");

			return Marshal.PtrToStructure<AuthDomainClassData>(handle).Challenge;
		}

		public Soup.Internal.AuthDomainClassData.CheckPasswordCallback GetCheckPassword()
		{
			if (IsClosed || IsInvalid)
				throw new System.InvalidOperationException("Handle is closed or invalid");

			return Marshal.PtrToStructure<AuthDomainClassData>(handle).CheckPassword;
		}

		public nint[] GetPadding() {
			if (IsClosed || IsInvalid)
				throw new System.InvalidOperationException("Handle is closed or invalid");

			return Marshal.PtrToStructure<AuthDomainClassData>(handle).Padding;
		}

		/// <summary>
		/// Equality and hashing use only the pointer value.
		/// </summary>
		public bool Equals(AuthDomainClassHandle other)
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
			return obj is AuthDomainClassHandle other && Equals(other);
		}

		public override int GetHashCode()
		{
			return handle.GetHashCode();
		}
	}

	public class AuthDomainClassUnownedHandle : AuthDomainClassHandle
	{
		static AuthDomainClassUnownedHandle? nullHandle = null;
		public static AuthDomainClassUnownedHandle NullHandle {
			get {
				// Shared zero-pointer handle, created on first use.
				return nullHandle ?? (nullHandle = new AuthDomainClassUnownedHandle());
			}
		}

		internal AuthDomainClassUnownedHandle()
			: base(false)
		{
		}

		public AuthDomainClassUnownedHandle(nint ptr) : base(false)
		{
			SetHandle(ptr);
		}
		
		/// <summary>
		/// Duplicates SizeOf&lt;AuthDomainClassData&gt;() bytes with Memdup2, so the owned copy is
		/// independent of the memory this handle views.
		/// </summary>
		public AuthDomainClassOwnedHandle Copy()
		{
			int size = Marshal.SizeOf<AuthDomainClassData>();
			return new AuthDomainClassOwnedHandle(GLib.Functions.Memdup2(handle, (nuint)size));
		}
		
		/// <summary>
		/// Unowned handles pass ownsHandle false, so SafeHandle does not call this when they are
		/// disposed or finalized.
		/// </summary>
		protected override bool ReleaseHandle()
		{
			throw new System.Exception("UnownedHandle must not be freed");
		}
	}
}
