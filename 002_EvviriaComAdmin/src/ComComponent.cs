/*
 * Wraps one component inside a COM+ application represented by ComApplication, borrowing its
 * catalog and Applications collection. The component is found by CLSID in the application's
 * Components collection, and its position is kept so Delete can remove it. Create installs a DLL
 * into the application and then looks the component up. Property setters change the cached catalog
 * object and need Save to commit. Every path needs capp.Application set, so the application must
 * be found or created first.
 */
using System;
using System.Collections.Generic;
using COMAdmin;

namespace Evviria.ComAdmin
{
    /// <summary>
    /// COM Componetn
    /// </summary>
    public class ComComponent : IDisposable
    {
        /// <summary>
        /// Supplies the catalog, the Applications collection and the application key; a null
        /// Application here makes InitialCOM throw.
        /// </summary>
        private ComApplication _capp; // the application 

        private string _compCLSID;  // CLSID
        private string _compDLLPath; // DLL path

        private const string c_COMPONENTS = "Components";

        private const string c_DESCRIPTION = "Description";
        private const string c_ConstructionEnabled = "ConstructionEnabled";
        private const string c_ConstructorString = "ConstructorString";
        private const string c_JustInTimeActivation = "JustInTimeActivation";
        private const string c_COMTIIntrinsics = "COMTIIntrinsics";
        private const string c_Synchronization = "Synchronization";
        private const string c_Transaction = "Transaction";
        private const string c_Name = "Name";
        private const string c_DLLPath = "DLL";

        /// <summary>
        /// _comps is the Components collection of _capp's application; _comp is the entry matched
        /// by CLSID, and _index is its position in _comps.
        /// </summary>
        private COMAdminCatalogCollection _comps;
        private COMAdminCatalogObject _comp;
        private int _index;
         #region Properties

        public string Name
        {
            // Name and Key read the catalog entry directly, so they throw while _comp is null.
            get { return _comp.Name as string; }
        }
        public string CompDLLPath
        {
            get { return _compDLLPath; }
        }
        public string Key 
        {
            get { return _comp.Key as string; }
        }
       
        public string Description 
        {
            get { return _comp.get_Value(c_DESCRIPTION) as string; }
            set { _comp.set_Value(c_DESCRIPTION, value); }
        } 
        public bool ConstructionEnabled 
        {
            get { return Convert.ToBoolean(_comp.get_Value(c_ConstructionEnabled)); }
            set { _comp.set_Value(c_ConstructionEnabled, value); }
        } 
        public string ConstructorString
        {
            get { return _comp.get_Value(c_ConstructorString) as string; }
            set { _comp.set_Value(c_ConstructorString, value); }
        } 
        public bool JustInTimeActivation 
        {
            get { return Convert.ToBoolean(_comp.get_Value(c_JustInTimeActivation)); }
            set { _comp.set_Value(c_JustInTimeActivation, value); }
        }
        public bool COMTIIntrinsics
        {
            get { return Convert.ToBoolean(_comp.get_Value(c_COMTIIntrinsics)); }
            set { _comp.set_Value(c_COMTIIntrinsics, value); }
        }


         #endregion

        /// <summary>
        /// Reads the DLL path from the catalog and refreshes _compDLLPath, which otherwise holds
        /// the constructor value.
        /// </summary>
        public string RetriveDLLPath()
        {
            string path = _comp.get_Value(c_DLLPath) as string;
            _compDLLPath = path;
            return path;
        }

        /// <summary>
        /// Loads the collection and searches for compCLSID; with no match, _comp stays null and the
        /// instance is still usable by Create for installing.
        /// </summary>
        public ComComponent(ComApplication capp, string compCLSID, string compDLLPath)
        {
            _capp = capp;
            _compCLSID = compCLSID;
            _compDLLPath = compDLLPath;

            InitialComponents();
        }
        /// <summary>
        /// Loads only the collection; QueryComponents sets the entry fields itself.
        /// </summary>
        internal ComComponent(ComApplication capp)
        {
            _capp = capp;

            InitialCOM();
        }

        /// <summary>
        /// Initial com component
        /// </summary>
        private void InitialComponents()
        {
            // Skips all work once both are set. After the constructor misses, _comp is null, so
            // InnerCreate's call reloads the collection and searches again.
            if (_comps == null || _comp == null)
            {
                InitialCOM();
                RetrieveComponent();
            }
        }

        private void InitialCOM()
        {
            // Components are a child collection of an Applications entry, opened by that
            // application's key.
            _comps = _capp.Applications.GetCollection(c_COMPONENTS, _capp.Application.Key) as COMAdminCatalogCollection;
            _comps.Populate();
        }
        
        /// <summary>
        /// find exit component using CLSID
        /// </summary>
        /// <returns></returns>
        private bool RetrieveComponent()
        {
            bool res = false; // had be found component

            // _index counts the entries passed over; with no match it ends at the count and res
            // stays false.
            _index = 0; 

            foreach (COMAdminCatalogObject comp in _comps)
            {
                if (comp.Key as string == _compCLSID)
                {
                    res = true;

                    _comp = comp;
                    break;
                }
                _index++;
            }

            return res;
        }

        private void InnerCreate()
        {
            // Installs the DLL's components into the application by key; the lookup then runs
            // again so _comp points at compCLSID if the DLL contains it. If the component was
            // found before installing, InitialComponents does nothing.
            _capp.COMAdminObj.InstallComponent(_capp.Key, _compDLLPath, "", "");

            InitialComponents();
        }
        /// <summary>
        /// Drops references only, including the borrowed ComApplication, which is not disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_capp != null)
            {
                _capp = null;
            }
            if (_comp != null)
            {
                _comp = null;
            }
            if (_comps != null)
            {
                _comps = null;
            }
        }
        public static ComComponent Create(ComApplication capp, string compCLSID, string compDLLPath)
        {
            ComComponent com = new ComComponent(capp, compCLSID, compDLLPath);

            com.InnerCreate();

            return com;
        }

        /// <summary>
        /// save changes
        /// </summary>
        public void Save()
        {
            _comps.SaveChanges();
        }

        public void Delete()
        {
            // Removes the entry at _index and commits the Components collection; this instance is
            // then disposed.
            _comps.Remove(_index);
            _comps.SaveChanges();

            Dispose();
        }

        public static void Delete(ComApplication capp, string compCLSID)
        {
            // A null application, an empty CLSID or a CLSID not found in the application all
            // return without changes.
            if (capp == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(compCLSID))
            {
                return;
            }

            ComComponent comp = null;

            if (!IsExistComponent(capp, compCLSID, out comp))
            {
                return;
            }

            comp.Delete();
        }

        public static bool IsExistComponent(ComApplication capp, string compCLSID,out ComComponent exsitComp)
        {
            // The out instance is set even when the result is false.
            exsitComp = new ComComponent(capp, compCLSID, "");

            exsitComp.RetrieveComponent();

            if (exsitComp._comp == null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Every item shares one Components collection, so Save on any item commits pending edits
        /// of all; _compDLLPath stays unset until RetriveDLLPath is called.
        /// </summary>
        public static IList<ComComponent> QueryComponents(ComApplication capp)
        {
            if (capp == null)
            {
                throw new ArgumentNullException("capp", "capp is null.");
            }

            List<ComComponent> comps = new List<ComComponent>();

            var newcomps = capp.Applications.GetCollection(c_COMPONENTS, capp.Application.Key) as COMAdminCatalogCollection;
            newcomps.Populate();

            ComComponent newcom;

            foreach (COMAdminCatalogObject comp in newcomps)
            {
                newcom = new ComComponent(capp);

                newcom._comps = newcomps;
                newcom._comp = comp;
                newcom._compCLSID = comp.Key as string;

                comps.Add(newcom);
            }

            return comps;
        }
        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            return;
        }

        #endregion
    }
}
