namespace SolvaVia.UI.Interop;

public interface IWindowHandleProvider
{
    WindowHandleResult GetCurrentWindowHandle();
}
