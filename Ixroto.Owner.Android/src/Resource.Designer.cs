namespace Ixroto.Owner.Android {
    // A stub to satisfy code uses Resource in the project.
    // Replaced by a real Resource.Designer.cs during the build process.
    public class Resource : global::_Microsoft.Android.Resource.Designer.ResourceConstant {
    }
}
