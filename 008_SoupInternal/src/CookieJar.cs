/*
 * Declares P/Invoke bindings for the native Soup cookie jar functions. The jar is passed and
 * returned as a raw IntPtr, so these bindings do nothing to manage the jar's lifetime; that is up
 * to the code that holds the pointer. The functions that add a cookie take a CookieUnownedHandle,
 * so the managed side never frees a cookie it passes in. The list and string results come back in
 * owned handles that free the native result when disposed.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

#nullable enable

namespace Soup.Internal {

	[UnsupportedOSPlatform ("OSX"), UnsupportedOSPlatform ("Windows")]
	public class CookieJar
	{

		[DllImport ("Soup", EntryPoint = "soup_cookie_jar_get_type", CallingConvention = CallingConvention.Cdecl)]
		public static extern nuint GetGType();

		[DllImport ("Soup", EntryPoint = "soup_cookie_jar_add_cookie", CallingConvention = CallingConvention.Cdecl)]
		public static extern void AddCookie(IntPtr jar, CookieUnownedHandle cookie);

		[DllImport ("Soup", EntryPoint = "soup_cookie_jar_add_cookie_full", CallingConvention = CallingConvention.Cdecl)]
		public static extern void AddCookieFull(IntPtr jar, CookieUnownedHandle cookie, GLib.Internal.UriHandle uri, GLib.Internal.UriHandle? firstParty);

		[DllImport ("Soup", EntryPoint = "soup_cookie_jar_add_cookie_with_first_party", CallingConvention = CallingConvention.Cdecl)]
		public static extern void AddCookieWithFirstParty(IntPtr jar, GLib.Internal.UriHandle firstParty, CookieUnownedHandle cookie);

		[DllImport ("Soup", EntryPoint = "soup_cookie_jar_all_cookies", CallingConvention = CallingConvention.Cdecl)]
		public static extern GLib.Internal.SListOwnedHandle AllCookies(IntPtr jar);

		[DllImport ("Soup", EntryPoint = "soup_cookie_jar_delete_cookie", CallingConvention = CallingConvention.Cdecl)]
		public static extern void DeleteCookie(IntPtr jar, CookieHandle cookie);

		[DllImport ("Soup", EntryPoint = "soup_cookie_jar_get_accept_policy", CallingConvention = CallingConvention.Cdecl)]
		public static extern CookieJarAcceptPolicy GetAcceptPolicy(IntPtr jar);

		[DllImport ("Soup", EntryPoint = "soup_cookie_jar_get_cookie_list", CallingConvention = CallingConvention.Cdecl)]
		public static extern GLib.Internal.SListOwnedHandle GetCookieList(IntPtr jar, GLib.Internal.UriHandle uri, bool forHttp);

		[DllImport ("Soup", EntryPoint = "soup_cookie_jar_get_cookie_list_with_same_site_info", CallingConvention = CallingConvention.Cdecl)]
		public static extern GLib.Internal.SListOwnedHandle GetCookieListWithSameSiteInfo(IntPtr jar, GLib.Internal.UriHandle uri, GLib.Internal.UriHandle topLevel, GLib.Internal.UriHandle siteForCookies, bool forHttp, bool isSafeMethod, bool isTopLevelNavigation);

		[DllImport ("Soup", EntryPoint = "soup_cookie_jar_get_cookies", CallingConvention = CallingConvention.Cdecl)]
		public static extern GLib.Internal.NullableUtf8StringOwnedHandle GetCookies(IntPtr jar, GLib.Internal.UriHandle uri, bool forHttp);

		[DllImport ("Soup", EntryPoint = "soup_cookie_jar_is_persistent", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool IsPersistent(IntPtr jar);

		[DllImport ("Soup", EntryPoint = "soup_cookie_jar_set_accept_policy", CallingConvention = CallingConvention.Cdecl)]
		public static extern void SetAcceptPolicy(IntPtr jar, CookieJarAcceptPolicy policy);

		[DllImport ("Soup", EntryPoint = "soup_cookie_jar_set_cookie", CallingConvention = CallingConvention.Cdecl)]
		public static extern void SetCookie(IntPtr jar, GLib.Internal.UriHandle uri, GLib.Internal.NonNullableUtf8StringHandle cookie);

		[DllImport ("Soup", EntryPoint = "soup_cookie_jar_set_cookie_with_first_party", CallingConvention = CallingConvention.Cdecl)]
		public static extern void SetCookieWithFirstParty(IntPtr jar, GLib.Internal.UriHandle uri, GLib.Internal.UriHandle firstParty, GLib.Internal.NonNullableUtf8StringHandle cookie);

		[DllImport ("Soup", EntryPoint = "soup_cookie_jar_new", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr New();

	}
}
