namespace TaldeBex.App.Droid {
    
    
    /// <summary>
    ///  Flattened version of the static Android Resource Class created by Xamarin.
    ///  This prevents access problem when using the "Copy and Link" feature with an Android Class Library.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "13.2.1.111")]
    public partial class Resource {
        static Resource() {
            global::Android.Runtime.ResourceIdManager.UpdateIdValues();
        }
    }
}
