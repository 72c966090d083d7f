// Stand-in for SOLIDWORKS' SolidWorks.Interop.swpublished (SOLIDWORKS, a CAD system, is not rebuilt here):
// the interface that SOLIDWORKS calls on an add-in when it loads and unloads it.
namespace SolidWorks.Interop.swpublished
{
    public interface ISwAddin
    {
        bool ConnectToSW(object ThisSW, int Cookie);
        bool DisconnectFromSW();
    }
}
