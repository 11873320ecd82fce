/*
 * Declares direct native entry points for the auth domain type; each takes the domain and, where
 * needed, a message as raw pointers. The return types record ownership: Accepts returns a string
 * its handle frees, and GetRealm returns one that stays owned by the domain.
 */
using System;
using System.Runtime.InteropServices;

namespace Soup.Internal
{
	[System.Runtime.Versioning.UnsupportedOSPlatform("OSX")]
	[System.Runtime.Versioning.UnsupportedOSPlatform("Windows")]
	public class AuthDomain 
	{
		[System.Runtime.InteropServices.DllImport("Soup", EntryPoint = "soup_auth_domain_get_type")]
		public static extern nuint GetGType();
		
		[DllImport("Soup", EntryPoint = "soup_auth_domain_accepts")]
		public static extern GLib.Internal.NullableUtf8StringOwnedHandle Accepts(nint domain, nint msg);
		
		[DllImport("Soup", EntryPoint = "soup_auth_domain_add_path")]
		public static extern void AddPath(nint domain, GLib.Internal.NonNullableUtf8StringHandle path);
		
		[DllImport("Soup", EntryPoint = "soup_auth_domain_challenge")]
		public static extern void Challenge(nint domain, nint msg);
		
		[DllImport("Soup", EntryPoint = "soup_auth_domain_check_password")]
		public static extern bool CheckPassword(nint domain, nint msg, GLib.Internal.NonNullableUtf8StringHandle username, GLib.Internal.NonNullableUtf8StringHandle password);
		
		[DllImport("Soup", EntryPoint = "soup_auth_domain_covers")]
		public static extern bool Covers(nint domain, nint msg);
		
		[DllImport("Soup", EntryPoint = "soup_auth_domain_get_realm")]
		public static extern GLib.Internal.NonNullableUtf8StringUnownedHandle GetRealm(nint domain);
		
		[DllImport("Soup", EntryPoint = "soup_auth_domain_remove_path")]
		public static extern void RemovePath(nint domain, GLib.Internal.NonNullableUtf8StringHandle path);
		
		/// <summary>
		/// Native code keeps the filter's function pointer after this call returns. The delegate
		/// passed here must therefore stay reachable until dnotify is called.
		/// </summary>
		[DllImport("Soup", EntryPoint = "soup_auth_domain_set_filter")]
		public static extern void SetFilter(nint domain, Soup.Internal.AuthDomainFilter filter, nint filterData, GLib.Internal.DestroyNotify dnotify);
		
		/// <summary>
		/// Same lifetime pairing as SetFilter: the callback must stay reachable until dnotify runs.
		/// </summary>
		[DllImport("Soup", EntryPoint = "soup_auth_domain_set_generic_auth_callback")]
		public static extern void SetGenericAuthCallback(nint domain, Soup.Internal.AuthDomainGenericAuthCallback authCallback, nint authData, GLib.Internal.DestroyNotify dnotify);
	}
}
