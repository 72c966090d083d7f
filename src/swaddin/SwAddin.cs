/*
 * Adds Render, Update and Export items to a KeyShot menu for parts and assemblies and carries out
 * those commands. ConnectToSW keeps the host and its cookie. Only once SceneApiWrapper.setup
 * succeeds does it create the shared ModelOutputter and register this object, so that each item's
 * callback name reaches the method of that name. Each command sets the outputter's two mode flags,
 * then calls outputDoc.
 */
using System;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;

namespace KeyShotSwAddIn
{
    // The add-in that SOLIDWORKS creates and loads: its commands send the active document to KeyShot
    [ComVisible(true)]
    [Guid("7d2f4c1a-3b8e-4f62-9a51-c0e6d8b3f915")]
    public class SwAddin : ISwAddin
    {
        private ISldWorks iSwApp;
        private int addinID;
        private ModelOutputter modelOutputter;

        public bool ConnectToSW(object ThisSW, int cookie)
        {
            this.iSwApp = (ISldWorks)ThisSW;
            this.addinID = cookie;
            // On failure nothing is registered and no menu item is added, and returning false
            // tells the host the add-in did not load.
            if (!SceneApiWrapper.setup())
            {
                return false;
            }
            this.modelOutputter = new ModelOutputter(this.iSwApp);
            this.iSwApp.SetAddinCallbackInfo2(0, this, this.addinID);
            // Drawings get no items; only parts and assemblies do.
            foreach (int docType in new int[] { (int)swDocumentTypes_e.swDocPART, (int)swDocumentTypes_e.swDocASSEMBLY })
            {
                this.iSwApp.AddMenuItem5(docType, this.addinID, "Render@KeyShot", -1, "Render", "", "Render in KeyShot (live link)", null);
                this.iSwApp.AddMenuItem5(docType, this.addinID, "Update@KeyShot", -1, "Update", "", "Update the model in KeyShot", null);
                this.iSwApp.AddMenuItem5(docType, this.addinID, "Export@KeyShot", -1, "Export", "", "Export a KeyShot scene (.bip)", null);
            }
            return true;
        }

        public bool DisconnectFromSW()
        {
            this.modelOutputter = null;
            this.iSwApp = null;
            GC.Collect();
            return true;
        }

        public void Render()
        {
            // Both flags are set on every command because the outputter is shared: after Export, a
            // Render that left Export true would export again.
            this.modelOutputter.Export = false;
            this.modelOutputter.Update = false;
            this.modelOutputter.outputDoc();
        }

        public void Update()
        {
            this.modelOutputter.Export = false;
            this.modelOutputter.Update = true;
            this.modelOutputter.outputDoc();
        }

        public void Export()
        {
            this.modelOutputter.Export = true;
            this.modelOutputter.Update = false;
            this.modelOutputter.outputDoc();
        }
    }
}
