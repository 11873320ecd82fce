/*
 * Creates basic auth domain objects by looking up their GType and passing construct property names
 * and values, in matching order, to the native constructor. The returned pointer is wrapped as an
 * owned handle.
 */
using System;
using System.Linq;

namespace Soup.Internal
{
	public class AuthDomainBasicHandle : AuthDomainHandle
	{
		public AuthDomainBasicHandle(nint handle, bool ownsHandle) : base(handle, ownsHandle)
		{
		}

		public static AuthDomainBasicHandle Create(GObject.ConstructArgument[] constructArguments)
		{
			var ptr = GObject.Internal.Object.NewWithProperties(AuthDomainBasic.GetGType(), (uint)constructArguments.Length, constructArguments.Select(x => x.Name).ToArray(), GObject.Internal.ValueArray2OwnedHandle.Create(constructArguments.Select(x => x.Value).ToArray()));
			return new AuthDomainBasicHandle(ptr, true);
		}
	}
}
