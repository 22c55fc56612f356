// Stand-in for the Office ribbon interfaces (office.dll, Microsoft.Office.Core). The host that loads the
// add-in implements IRibbonUI and IRibbonControl and calls the ribbon's callbacks by name.
namespace Microsoft.Office.Core
{
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    public interface IRibbonUI
    {
        void Invalidate();
    }

    public interface IRibbonControl
    {
        string Id { get; }
    }
}
