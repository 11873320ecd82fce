/*
 * Declares P/Invoke bindings to the cookie functions of the native Soup library and the SafeHandle
 * types that carry cookie pointers across them. Every binding uses the Cdecl convention, and the
 * handle type on each signature records ownership: returned CookieOwnedHandle values are freed by
 * the managed side, while unowned string handles are left to native code. CookieHandle compares
 * and hashes by pointer address. Its owned and unowned copies both go through GObject boxed copy
 * with the cookie GType, and the owned subclass releases memory with the matching boxed free.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

#nullable enable

namespace Soup.Internal {

	/// <summary>
	/// The attributes make the platform analyzer warn on calls from macOS or Windows code paths;
	/// they do not block the calls at run time.
	/// </summary>
	[UnsupportedOSPlatform ("OSX"), UnsupportedOSPlatform ("Windows")]
	public class Cookie
	{

		/// <summary>
		/// The native pointer returned here is wrapped in an owned handle, so the new cookie is
		/// freed by CookieOwnedHandle.ReleaseHandle.
		/// </summary>
		[DllImport ("Soup", EntryPoint = "soup_cookie_new", CallingConvention = CallingConvention.Cdecl)]
		public static extern CookieOwnedHandle New(GLib.Internal.NonNullableUtf8StringHandle name, GLib.Internal.NonNullableUtf8StringHandle value, GLib.Internal.NonNullableUtf8StringHandle domain, GLib.Internal.NonNullableUtf8StringHandle path, int maxAge);

		[DllImport ("Soup", EntryPoint = "soup_cookie_get_type", CallingConvention = CallingConvention.Cdecl)]
		public static extern nuint GetGType();

		/// <summary>
		/// origin is a nullable handle.
		/// </summary>
		[DllImport ("Soup", EntryPoint = "soup_cookie_parse", CallingConvention = CallingConvention.Cdecl)]
		public static extern CookieOwnedHandle Parse(GLib.Internal.NonNullableUtf8StringHandle header, GLib.Internal.UriHandle? origin);

		[DllImport ("Soup", EntryPoint = "soup_cookie_applies_to_uri", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool AppliesToUri(CookieHandle cookie, GLib.Internal.UriHandle uri);

		[DllImport ("Soup", EntryPoint = "soup_cookie_copy", CallingConvention = CallingConvention.Cdecl)]
		public static extern CookieOwnedHandle Copy(CookieHandle cookie);

		[DllImport ("Soup", EntryPoint = "soup_cookie_domain_matches", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool DomainMatches(CookieHandle cookie, GLib.Internal.NonNullableUtf8StringHandle host);

		[DllImport ("Soup", EntryPoint = "soup_cookie_equal", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool Equal(CookieHandle cookie1, CookieHandle cookie2);

		[DllImport ("Soup", EntryPoint = "soup_cookie_free", CallingConvention = CallingConvention.Cdecl)]
		public static extern void Free(CookieHandle cookie);

		/// <summary>
		/// The getters that return text use unowned handles, so the managed side never frees the
		/// returned string; it stays with the cookie.
		/// </summary>
		[DllImport ("Soup", EntryPoint = "soup_cookie_get_domain", CallingConvention = CallingConvention.Cdecl)]
		public static extern GLib.Internal.NonNullableUtf8StringUnownedHandle GetDomain(CookieHandle cookie);

		/// <summary>
		/// The expiry can come back as a null handle, unlike the name, value, domain and path
		/// getters, which use non-nullable string handles.
		/// </summary>
		[DllImport ("Soup", EntryPoint = "soup_cookie_get_expires", CallingConvention = CallingConvention.Cdecl)]
		public static extern GLib.Internal.DateTimeUnownedHandle? GetExpires(CookieHandle cookie);

		[DllImport ("Soup", EntryPoint = "soup_cookie_get_http_only", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool GetHttpOnly(CookieHandle cookie);

		[DllImport ("Soup", EntryPoint = "soup_cookie_get_name", CallingConvention = CallingConvention.Cdecl)]
		public static extern GLib.Internal.NonNullableUtf8StringUnownedHandle GetName(CookieHandle cookie);

		[DllImport ("Soup", EntryPoint = "soup_cookie_get_path", CallingConvention = CallingConvention.Cdecl)]
		public static extern GLib.Internal.NonNullableUtf8StringUnownedHandle GetPath(CookieHandle cookie);

		[DllImport ("Soup", EntryPoint = "soup_cookie_get_same_site_policy", CallingConvention = CallingConvention.Cdecl)]
		public static extern SameSitePolicy GetSameSitePolicy(CookieHandle cookie);

		[DllImport ("Soup", EntryPoint = "soup_cookie_get_secure", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool GetSecure(CookieHandle cookie);

		[DllImport ("Soup", EntryPoint = "soup_cookie_get_value", CallingConvention = CallingConvention.Cdecl)]
		public static extern GLib.Internal.NonNullableUtf8StringUnownedHandle GetValue(CookieHandle cookie);

		[DllImport ("Soup", EntryPoint = "soup_cookie_set_domain", CallingConvention = CallingConvention.Cdecl)]
		public static extern void SetDomain(CookieHandle cookie, GLib.Internal.NonNullableUtf8StringHandle domain);

		[DllImport ("Soup", EntryPoint = "soup_cookie_set_expires", CallingConvention = CallingConvention.Cdecl)]
		public static extern void SetExpires(CookieHandle cookie, GLib.Internal.DateTimeHandle? expires);

		[DllImport ("Soup", EntryPoint = "soup_cookie_set_http_only", CallingConvention = CallingConvention.Cdecl)]
		public static extern void SetHttpOnly(CookieHandle cookie, bool httpOnly);

		[DllImport ("Soup", EntryPoint = "soup_cookie_set_max_age", CallingConvention = CallingConvention.Cdecl)]
		public static extern void SetMaxAge(CookieHandle cookie, int maxAge);

		[DllImport ("Soup", EntryPoint = "soup_cookie_set_name", CallingConvention = CallingConvention.Cdecl)]
		public static extern void SetName(CookieHandle cookie, GLib.Internal.NonNullableUtf8StringHandle name);

		[DllImport ("Soup", EntryPoint = "soup_cookie_set_path", CallingConvention = CallingConvention.Cdecl)]
		public static extern void SetPath(CookieHandle cookie, GLib.Internal.NonNullableUtf8StringHandle path);

		[DllImport ("Soup", EntryPoint = "soup_cookie_set_same_site_policy", CallingConvention = CallingConvention.Cdecl)]
		public static extern void SetSameSitePolicy(CookieHandle cookie, SameSitePolicy policy);

		[DllImport ("Soup", EntryPoint = "soup_cookie_set_secure", CallingConvention = CallingConvention.Cdecl)]
		public static extern void SetSecure(CookieHandle cookie, bool secure);

		[DllImport ("Soup", EntryPoint = "soup_cookie_set_value", CallingConvention = CallingConvention.Cdecl)]
		public static extern void SetValue(CookieHandle cookie, GLib.Internal.NonNullableUtf8StringHandle value);

		/// <summary>
		/// Both header builders return owned strings that their handles free once disposed.
		/// </summary>
		[DllImport ("Soup", EntryPoint = "soup_cookie_to_cookie_header", CallingConvention = CallingConvention.Cdecl)]
		public static extern GLib.Internal.NonNullableUtf8StringOwnedHandle ToCookieHeader(CookieHandle cookie);

		[DllImport ("Soup", EntryPoint = "soup_cookie_to_set_cookie_header", CallingConvention = CallingConvention.Cdecl)]
		public static extern GLib.Internal.NonNullableUtf8StringOwnedHandle ToSetCookieHeader(CookieHandle cookie);

	}

	[UnsupportedOSPlatform ("OSX"), UnsupportedOSPlatform ("Windows")]
	public abstract class CookieHandle : SafeHandle, System.IEquatable<CookieHandle>
	{
		public override sealed bool IsInvalid { get { return (handle == IntPtr.Zero); } }

		protected CookieHandle (bool ownsHandle) : base(IntPtr.Zero, ownsHandle)
		{
		}

		/// <summary>
		/// Both copy methods use the cookie GType from GetGType, so the boxed copy runs the
		/// cookie's own copy function.
		/// </summary>
		public CookieOwnedHandle OwnedCopy ()
		{
			return new CookieOwnedHandle(GObject.Internal.Functions.BoxedCopy(Cookie.GetGType(), handle));
		}

		public CookieUnownedHandle UnownedCopy ()
		{
			// Same boxed copy as OwnedCopy, but the result is wrapped without ownership, so the
			// new copy is not freed through this handle.
			return new CookieUnownedHandle(GObject.Internal.Functions.BoxedCopy(Cookie.GetGType(), handle));
		}

		public bool Equals (CookieHandle? other)
		{
			if (other == null)
				return false;

			if (object.ReferenceEquals(this, other))
				return true;

			// Equality is by address: two handles to the same native cookie are equal, while a
			// boxed copy with identical contents is not. The native Equal binding compares
			// contents.
			return handle.Equals (other.handle);
		}

		public override bool Equals (object obj)
		{
			return (ReferenceEquals(this, obj) || ((obj is CookieHandle o) && Equals (o)));
		}

		public override int GetHashCode ()
		{
			// Hashes the same address that Equals compares, so equal handles always share a hash
			// code.
			return handle.GetHashCode();
		}

	}

	public class CookieUnownedHandle : CookieHandle
	{
		static CookieUnownedHandle? nullHandle;

		/// <summary>
		/// Created on first use and then shared, with a zero handle that IsInvalid reports as
		/// invalid.
		/// </summary>
		public new static CookieUnownedHandle NullHandle => nullHandle ??= new CookieUnownedHandle();

		internal CookieUnownedHandle () : base (false)
		{
		}

		public CookieUnownedHandle (IntPtr ptr) : base (false)
		{
			SetHandle (ptr);
		}

		protected override bool ReleaseHandle ()
		{
			// With ownsHandle false SafeHandle does not call this, so reaching it at all is
			// treated as an error.
			throw new System.Exception ("UnownedHandle must not be freed");
		}
	}

	public class CookieOwnedHandle : CookieHandle
	{

		internal CookieOwnedHandle () : base (true)
		{
		}

		public CookieOwnedHandle (IntPtr ptr) : base (true)
		{
			SetHandle (ptr);
		}

		/// <summary>
		/// Copies the cookie rather than adopting ptr, so the caller's pointer is never freed by
		/// the returned handle.
		/// </summary>
		public static new CookieOwnedHandle FromUnowned (IntPtr ptr)
		{
			return new CookieOwnedHandle (GObject.Internal.Functions.BoxedCopy (Cookie.GetGType(), ptr));
		}

		internal void SetMemoryPressure ()
		{
		}

		protected override bool ReleaseHandle ()
		{
			// Frees through the same GType used to copy, so copies made by OwnedCopy or
			// FromUnowned are released by the matching boxed free.
			GObject.Internal.Functions.BoxedFree(Cookie.GetGType(), handle);
			return true;
		}

	}
}
