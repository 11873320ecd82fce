/*
 * Declares the native Soup bindings that return the GType of the database-backed cookie jar and
 * create one from a filename and a read-only flag, giving the new jar back as a raw pointer.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

#nullable enable

namespace Soup.Internal {

	[UnsupportedOSPlatform ("OSX"), UnsupportedOSPlatform ("Windows")]
	public class CookieJarDB
	{

		[DllImport ("Soup", EntryPoint = "soup_cookie_jar_db_get_type", CallingConvention = CallingConvention.Cdecl)]
		public static extern nuint GetGType();

		[DllImport ("Soup", EntryPoint = "soup_cookie_jar_db_new", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr New(GLib.Internal.NonNullableUtf8StringHandle filename, bool readOnly);

	}
}
