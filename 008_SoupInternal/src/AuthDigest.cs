/*
 * Exposes the native GType lookup for the digest auth type and builds new instances of it from
 * construct properties.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Soup.Internal
{
	[System.Runtime.Versioning.UnsupportedOSPlatform("OSX")]
	[System.Runtime.Versioning.UnsupportedOSPlatform("Windows")]
	public class AuthDigest 
	{
		[System.Runtime.InteropServices.DllImport("Soup", EntryPoint = "soup_auth_digest_get_type")]
		public static extern nuint GetGType();
	}
}

namespace Soup.Internal
{
	public class AuthDigestHandle : AuthHandle
	{
		public AuthDigestHandle(nint handle, bool ownsHandle) : base(handle, ownsHandle)
		{
		}

		/// <summary>
		/// Names and values are taken from constructArguments in the same order and passed with
		/// their count. The new pointer is wrapped as owned because the created object's reference
		/// belongs to the caller.
		/// </summary>
		public static AuthDigestHandle Create(GObject.ConstructArgument[] constructArguments)
		{
			var ptr = GObject.Internal.Object.NewWithProperties(AuthDigest.GetGType(), (uint)constructArguments.Length, constructArguments.Select(x => x.Name).ToArray(), GObject.Internal.ValueArray2OwnedHandle.Create(constructArguments.Select(x => x.Value).ToArray()));
			return new AuthDigestHandle(ptr, true);
		}
	}
}
