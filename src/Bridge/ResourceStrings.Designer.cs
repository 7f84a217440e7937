using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Resources;
namespace Bridge
{
	[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
	[DebuggerNonUserCode]
	internal class ResourceStrings
	{
		private static global::System.Resources.ResourceManager resourceMan;
		private static CultureInfo resourceCulture;
		internal ResourceStrings()
		{
		}
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		internal static global::System.Resources.ResourceManager ResourceManager
		{
			get
			{
				if (ResourceStrings.resourceMan == null)
				{
					ResourceStrings.resourceMan = new global::System.Resources.ResourceManager("a.C", typeof(ResourceStrings).Assembly);
				}
				return ResourceStrings.resourceMan;
			}
		}
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		internal static CultureInfo Culture
		{
			get
			{
				return ResourceStrings.resourceCulture;
			}
			set
			{
				ResourceStrings.resourceCulture = value;
			}
		}
	}
}
