namespace Ixroto.Mobile.Shared
{
    public class Resource : _Microsoft.Android.Resource.Designer.Resource
    {
        
        public Resource()
        {
        }
    }
}
