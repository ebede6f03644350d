namespace Torlerel.Platform.Android.Provider;

public partial class Resource : _Microsoft.Android.Resource.Designer.Resource
{
}
