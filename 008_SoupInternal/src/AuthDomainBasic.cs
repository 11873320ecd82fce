/*
 * Binds the basic auth domain type and offers four adapters that turn a managed
 * AuthDomainBasicAuthCallback into a native delegate. Each adapter wraps the domain and message
 * pointers without taking ownership, converts username and password to strings, calls the managed
 * callback and returns its result; userData is ignored. The adapters differ only in how long they
 * are kept alive: until the first call, not at all, for good, or until native code calls
 * DestroyNotify.
 */
using System;
using System.Runtime.InteropServices;

namespace Soup.Internal
{
	[System.Runtime.Versioning.UnsupportedOSPlatform("OSX")]
	[System.Runtime.Versioning.UnsupportedOSPlatform("Windows")]
	public class AuthDomainBasic 
	{
		[System.Runtime.InteropServices.DllImport("Soup", EntryPoint = "soup_auth_domain_basic_get_type")]
		public static extern nuint GetGType();
		
		/// <summary>
		/// callback, userData and dnotify form one registration. Passing the notified adapter's
		/// NativeCallback and DestroyNotify ties the adapter's lifetime to native use of the
		/// callback.
		/// </summary>
		[DllImport("Soup", EntryPoint = "soup_auth_domain_basic_set_auth_callback")]
		public static extern void SetAuthCallback(nint domain, Soup.Internal.AuthDomainBasicAuthCallback callback, nint userData, GLib.Internal.DestroyNotify dnotify);
	}
}

namespace Soup.Internal
{
	[System.Runtime.Versioning.UnsupportedOSPlatform("OSX")]
	[System.Runtime.Versioning.UnsupportedOSPlatform("Windows")]
	public class AuthDomainBasicAuthCallbackAsyncHandler
	{
	 	private Soup.AuthDomainBasicAuthCallback managedCallback;
	    private GCHandle gch;
		public AuthDomainBasicAuthCallback NativeCallback;

		public AuthDomainBasicAuthCallbackAsyncHandler(Soup.AuthDomainBasicAuthCallback managed)
		{
			this.managedCallback = managed;
			// The GCHandle keeps this adapter, and with it NativeCallback, from being collected
			// while only native code refers to it.
			gch = GCHandle.Alloc(this);
			
			this.NativeCallback = (nint domain, nint msg, GLib.Internal.NonNullableUtf8StringHandle username, GLib.Internal.NonNullableUtf8StringHandle password, nint userData) => 
			{
				var dOwn = GObject.Internal.InstanceWrapper.WrapHandle<Soup.AuthDomain>(domain, false);
				var msgOwn = GObject.Internal.InstanceWrapper.WrapHandle<Soup.ServerMessage>(msg, false);
				var usernameMarshaled = username.ConvertToString();
				var passwordMarshaled = password.ConvertToString();
				var __result = managedCallback(dOwn, msgOwn, usernameMarshaled, passwordMarshaled);
				// The handle is released after the first invocation. From then on, nothing keeps
				// the adapter alive except other managed references.
				gch.Free();
				return __result;
			};
		}
	}
}

namespace Soup.Internal
{
	[System.Runtime.Versioning.UnsupportedOSPlatform("OSX")]
	[System.Runtime.Versioning.UnsupportedOSPlatform("Windows")]
	public class AuthDomainBasicAuthCallbackCallHandler
	{
	 	private Soup.AuthDomainBasicAuthCallback managedCallback;
		public AuthDomainBasicAuthCallback NativeCallback;

		public AuthDomainBasicAuthCallbackCallHandler(Soup.AuthDomainBasicAuthCallback managed)
		{
			this.managedCallback = managed;
			
			// No GCHandle is taken, so the caller must keep this adapter referenced for as long as
			// native code may call NativeCallback.
			this.NativeCallback = (nint domain, nint msg, GLib.Internal.NonNullableUtf8StringHandle username, GLib.Internal.NonNullableUtf8StringHandle password, nint userData) => 
			{
				var dOwn = GObject.Internal.InstanceWrapper.WrapHandle<Soup.AuthDomain>(domain, false);
				var msgOwn = GObject.Internal.InstanceWrapper.WrapHandle<Soup.ServerMessage>(msg, false);
				var usernameMarshaled = username.ConvertToString();
				var passwordMarshaled = password.ConvertToString();
				var __result = managedCallback(dOwn, msgOwn, usernameMarshaled, passwordMarshaled);
				return __result;
			};
		}
	}
}

namespace Soup.Internal
{
	[System.Runtime.Versioning.UnsupportedOSPlatform("OSX")]
	[System.Runtime.Versioning.UnsupportedOSPlatform("Windows")]
	public class AuthDomainBasicAuthCallbackForeverHandler
	{
	 	private Soup.AuthDomainBasicAuthCallback managedCallback;
	    private GCHandle gch;
		public AuthDomainBasicAuthCallback NativeCallback;

		public AuthDomainBasicAuthCallbackForeverHandler(Soup.AuthDomainBasicAuthCallback managed)
		{
			this.managedCallback = managed;
			// Allocated and not freed anywhere in this class, so the adapter and its delegate stay
			// alive for the rest of the process.
			gch = GCHandle.Alloc(this);
			
			this.NativeCallback = (nint domain, nint msg, GLib.Internal.NonNullableUtf8StringHandle username, GLib.Internal.NonNullableUtf8StringHandle password, nint userData) => 
			{
				var dOwn = GObject.Internal.InstanceWrapper.WrapHandle<Soup.AuthDomain>(domain, false);
				var msgOwn = GObject.Internal.InstanceWrapper.WrapHandle<Soup.ServerMessage>(msg, false);
				var usernameMarshaled = username.ConvertToString();
				var passwordMarshaled = password.ConvertToString();
				var __result = managedCallback(dOwn, msgOwn, usernameMarshaled, passwordMarshaled);
				return __result;
			};
		}
	}
}

namespace Soup.Internal
{
	[System.Runtime.Versioning.UnsupportedOSPlatform("OSX")]
	[System.Runtime.Versioning.UnsupportedOSPlatform("Windows")]
	public class AuthDomainBasicAuthCallbackNotifiedHandler
	{
		public AuthDomainBasicAuthCallback NativeCallback;
		public global::GLib.Internal.DestroyNotify DestroyNotify;
	 	private Soup.AuthDomainBasicAuthCallback? managedCallback;
	    private GCHandle gch;

		public AuthDomainBasicAuthCallbackNotifiedHandler (Soup.AuthDomainBasicAuthCallback? managed)
		{
			DestroyNotify = DestroyCallback;
			this.managedCallback = managed;
			
			// With a null managed callback, both delegates are null and no GCHandle is taken.
			// Native code receives null pointers and there is nothing to free.
			if (this.managedCallback is null) {
				NativeCallback = null;
				DestroyNotify = null;
				return;
			}
			this.gch = GCHandle.Alloc(this);
		
			this.NativeCallback = (nint domain, nint msg, GLib.Internal.NonNullableUtf8StringHandle username, GLib.Internal.NonNullableUtf8StringHandle password, nint userData) => 
			{
				var dOwn = GObject.Internal.InstanceWrapper.WrapHandle<Soup.AuthDomain>(domain, false);
				var msgOwn = GObject.Internal.InstanceWrapper.WrapHandle<Soup.ServerMessage>(msg, false);
				var usernameMarshaled = username.ConvertToString();
				var passwordMarshaled = password.ConvertToString();
				var __result = managedCallback(dOwn, msgOwn, usernameMarshaled, passwordMarshaled);
				return __result;
			};
		}
			
		/// <summary>
		/// Native code calls this once it is done with the callback. Freeing the GCHandle lets the
		/// adapter be collected, so NativeCallback must not be invoked afterwards.
		/// </summary>
		private void DestroyCallback(nint userData) 
		{
			gch.Free();
		}
	}
}
