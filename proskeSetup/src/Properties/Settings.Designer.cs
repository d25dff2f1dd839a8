namespace proskeSetup.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "10.0.0." +
        "0")]
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("evtavan_x86.msi")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public string SetupFile {
            get {
                return ((string)(this["SetupFile"]));
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("evtavan_x64.msi")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string SetupFile64 {
            get {
                return ((string)(this["SetupFile64"]));
            }
        }
    }
}
