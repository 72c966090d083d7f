// Stand-in for SOLIDWORKS' SolidWorks.Interop.swconst (SOLIDWORKS, a CAD system, is not rebuilt here):
// only the constants that the add-in and the host's side use.
namespace SolidWorks.Interop.swconst
{
    public enum swDocumentTypes_e
    {
        swDocPART = 1,
        swDocASSEMBLY = 2,
        swDocDRAWING = 3
    }

    public enum swLengthUnit_e
    {
        swMM = 0,
        swCM = 1,
        swMETER = 2,
        swINCHES = 3,
        swFEET = 4,
        swFEETINCHES = 5,
        swANGSTROM = 6,
        swNANOMETER = 7,
        swMICRON = 8,
        swMIL = 9,
        swUIN = 10
    }

    public enum swRenderMaterialColorForm_e
    {
        swRenderMaterialColorForm_DiffuseColorSet = 1,
        swRenderMaterialColorForm_DiffuseColorExSet = 2,
        swRenderMaterialColorForm_TertiaryColorSet = 3
    }

    public enum swBodyType_e
    {
        swAllBodies = -1
    }

    public enum swBodyInfo_e
    {
        swNormalBody_e = 0
    }

    public enum swComponentVisibilityState_e
    {
        swComponentHidden = 0,
        swComponentVisible = 1
    }

    /// <summary>
    /// Only four suppression states are defined here; SOLIDWORKS' enum has more, such as
    /// swComponentResolved (3), which this stub cannot express.
    /// </summary>
    public enum swComponentSuppressionState_e
    {
        swComponentSuppressed = 0,
        swComponentLightweight = 1,
        swComponentFullyResolved = 2,
        swComponentFullyLightweight = 4
    }

    public enum swSelectType_e
    {
        swSelCOMPONENTS = 20
    }
}
