using System.CodeDom.Compiler;
using System.Configuration;
using System.Runtime.CompilerServices;
namespace Bridge
{
	[GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "11.0.0.0")]
	internal sealed class AppSettings : ApplicationSettingsBase
	{
		[SpecialName]
		public static AppSettings Default()
		{
			return AppSettings.defaultInstance;
		}
		[ApplicationScopedSetting]
		[DefaultSettingValue(App.UpdateChecker.UpdateManifestUrl)]
		public string UpdateManifestUrl
		{
			get { return (string)this["UpdateManifestUrl"]; }
		}
		private static AppSettings defaultInstance = (AppSettings)global::System.Configuration.SettingsBase.Synchronized(new AppSettings());
	}
}
