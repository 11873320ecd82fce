/*
 * Creates a ContentSniffer GObject instance by passing the names and values of the construct
 * arguments to NewWithProperties, and returns it in a handle that owns the new object.
 */
using System;

#nullable enable

namespace Soup.Internal
{

	public class ContentSnifferHandle : GObject.Internal.ObjectHandle
	{
		public ContentSnifferHandle (IntPtr handle, bool ownsHandle) : base (handle, ownsHandle)
		{
		}

		public static ContentSnifferHandle Create (GObject.ConstructArgument[] constructArguments)
		{
			// The names and values are split into two parallel arrays in the same order, so the
			// name at index i stays paired with the value at index i.
			return new ContentSnifferHandle (GObject.Internal.Object.NewWithProperties (ContentSniffer.GetGType (), (uint) constructArguments.Length, Array.ConvertAll (constructArguments, x => x.Name), GObject.Internal.ValueArray2OwnedHandle.Create (Array.ConvertAll (constructArguments, x => x.Value))), true);
		}
	}
}
