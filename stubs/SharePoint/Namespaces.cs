// Stands in for namespaces of SharePoint 2010 that the code imports without using any of their types.
namespace Microsoft.SharePoint.Security
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace Microsoft.SharePoint.Workflow
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace Microsoft.SharePoint.Upgrade
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace Microsoft.SharePoint.Navigation
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace Microsoft.SharePoint.Administration.Claims
{
    internal static class NamespacePlaceholder
    {
    }
}
