using System.CodeDom.Compiler;
using System.Configuration;
namespace Bridge
{
	[GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "11.0.0.0")]
	internal sealed class AppSettings : ApplicationSettingsBase
	{
		public static AppSettings Default
		{
			get { return AppSettings.defaultInstance; }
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
