/*
 * Holds one ApplicationBase, created when the class is first used, and hands that same instance
 * out through the Application property.
 */
namespace jp.co.braberen.EvriLio.My {
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal static class MyProject {
        
        private static readonly global::Microsoft.VisualBasic.ApplicationServices.ApplicationBase applicationInstance = new global::Microsoft.VisualBasic.ApplicationServices.ApplicationBase();
        
        internal static global::Microsoft.VisualBasic.ApplicationServices.ApplicationBase Application {
            get {
                return applicationInstance;
            }
        }
    }
}
