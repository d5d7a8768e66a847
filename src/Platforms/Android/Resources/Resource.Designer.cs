namespace Obrilia;

//--- Custom view resource defintion for _Microsoft.Android.Resource.Designer

public partial class Resource : _Microsoft.Android.Resource.Designer.ResourceConstant
{
    public Resource()
    {
    }
}
