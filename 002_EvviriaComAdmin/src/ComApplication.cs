/*
 * Wraps one COM+ application in the local or a remote COM+ catalog through the COMAdmin interop
 * types. Each public constructor stores the lookup values and loads the catalog's Applications
 * collection. RetrieveAppObj then binds _app to a matching entry and records its position, which
 * Delete uses to remove it. Create adds and configures a new entry, saves it and registers a
 * Windows service for it. Property setters only change the cached catalog object, so Save must
 * follow to commit them. ComComponent reaches the catalog, collection and entry through the
 * internal accessors.
 */
using System;
using System.Collections.Generic;
using COMAdmin;

namespace Evviria.ComAdmin
{
    /// <summary> 
    /// COM Appolication
    /// </summary>
    public class ComApplication : IDisposable
    {
        /// <summary>
        /// _cat, _apps and _app are filled by _InitialCOMManager, RetrieveAppObj, _InnerCreate or
        /// QueryApplications, and Dispose nulls all three.
        /// </summary>
        private COMAdminCatalog _cat;
        private COMAdminCatalogCollection _apps;
        private COMAdminCatalogObject _app;
        private string _appName;
        private string _appId;
        private string _appDescription;
        private string _remoteServer;
        /// <summary>
        /// Position of _app in _apps from the last lookup; Delete hands it to Remove, so it only
        /// fits while _apps is unchanged since that lookup.
        /// </summary>
        private int _index;

        /// <summary>
        /// Null until RetrieveAppObj finds a match or _InnerCreate adds an entry; ComComponent
        /// reads its Key to open the application's Components collection.
        /// </summary>
        internal COMAdminCatalogObject Application
        {
            get { return _app; }
        }
        internal COMAdminCatalogCollection Applications
        {
            get { return _apps; }
        }
        internal COMAdminCatalog COMAdminObj
        {
            get { return _cat; }
        }
        #region properties
        /// <summary>
        /// The cached ID: the constructor argument, or the catalog key once RetrieveAppObj matches
        /// or QueryApplications fills it.
        /// </summary>
        public string Key
        {
            get { return _appId; }
        }
        public string AppName
        {
            get { return _appName; }
            // Updates both the cached name used by later lookups and the catalog value; the
            // catalog change stays pending until Save.
            set
            {
                _appName = value;
                _app.set_Value(c_NAME, value);
            }
        }
        public string Desc
        {
            get
            { return _app.get_Value(c_DESCRIPTION) as string; }
            set
            { _app.set_Value(c_DESCRIPTION, value); }
        }
        public bool ApplicationAccessChecksEnabled
        {
            get
            {
                // Convert.ToBoolean(null) would give false, so a missing value is reported as true
                // here instead.
                object v = _app.get_Value(c_ApplicationAccessChecksEnabled);

                if (v == null)
                {
                    return true;
                }

                return Convert.ToBoolean(v);
            }
            set { _app.set_Value(c_ApplicationAccessChecksEnabled, value); }
        }
        public bool Changeable
        {
            // Unlike ApplicationAccessChecksEnabled, a null value here reads as false through
            // Convert.ToBoolean.
            get { return Convert.ToBoolean(_app.get_Value(c_CHANGEABLE)); }
            set { _app.set_Value(c_CHANGEABLE, value); }
        }
        public bool Deletable
        {
            get { return Convert.ToBoolean(_app.get_Value(c_DELETABLE)); }
            set { _app.set_Value(c_DELETABLE, value); }
        }
        internal string RemoteServer
        {
            get { return _remoteServer; }
        }
        #endregion

        #region Private members
        /// <summary>
        /// Collection and property names passed to GetCollection, get_Value and set_Value; c_KEY is
        /// the ID property written when an application is created.
        /// </summary>
        public static readonly string C_APPLICATIONS = "Applications";
        public static readonly string c_DESCRIPTION = "Description";
        public static readonly string c_CHANGEABLE = "Changeable";
        public static readonly string c_DELETABLE = "Deleteable";
        public static readonly string c_ACTIVATION = "Activation";
        public static readonly string c_NAME = "Name";
        public static readonly string c_KEY = "ID";
        public static readonly string c_ApplicationAccessChecksEnabled = "ApplicationAccessChecksEnabled";
        #endregion

        /// <summary>
        /// Builds the catalog and the populated Applications collection only when either is
        /// missing, so repeated calls reuse them. With a non-empty _remoteServer the catalog
        /// connects to that machine first, otherwise it works locally. Populate loads the entries
        /// that RetrieveAppObj walks.
        /// </summary>
        private void _InitialCOMManager()
        {
            if (COMAdminObj == null || _apps == null)
            {
                _cat = new COMAdminCatalogClass();
                if (!string.IsNullOrEmpty(_remoteServer))
                {
                    _cat.Connect(_remoteServer);
                }
                _apps = COMAdminObj.GetCollection(C_APPLICATIONS) as COMAdminCatalogCollection;
                _apps.Populate();
            }
        }
        /// <summary>
        /// Matches on ID and name together when both are given, and skips whichever is null or
        /// empty. With both empty, the first application matches. A match fills in the ID; with no
        /// match, _app is null and _index equals the count.
        /// </summary>
        public void RetrieveAppObj()
        {
            _index = 0;
            _app = null;

            // For example, with an empty ID and the name "Sales", the first entry named "Sales" is
            // taken and its key is copied into _appId.
            bool searchKey = !string.IsNullOrEmpty(_appId);
            bool searchName = !string.IsNullOrEmpty(_appName);
            bool findIt;
            foreach (COMAdminCatalogObject app in _apps)
            {
                findIt = true;
                if (searchKey)
                {
                    findIt = findIt && app.Key.ToString() == _appId;
                }
                if (searchName)
                {
                    findIt = findIt && app.Name.ToString() == _appName;
                }
                if (findIt)
                {
                    _app = app;
                    _appId = app.Key.ToString();
                    break;
                }

                _index++;
            }
        }
        /// <summary>
        /// Order matters: the entry is filled and saved before CreateServiceForApplication, which
        /// refers to the application by ID in the catalog. Changeable is set false only afterwards,
        /// and that change remains pending until a later Save.
        /// </summary>
        private void _InnerCreate()
        {
            //app need initial...
            _InitialCOMManager();

            // Add returns a new unsaved entry; _app now points at it in place of any earlier
            // match.
            _app = _apps.Add() as COMAdminCatalogObject;

            // The caller's ID becomes the key, so Key and the service call below refer to this
            // entry.
            _app.set_Value(c_KEY, _appId);
            _app.set_Value(c_NAME, _appName);
            _app.set_Value(c_DESCRIPTION, _appDescription);
            // Local activation makes it a server application, which alone can run as the service
            // created below.
            _app.set_Value(c_ACTIVATION, COMAdminActivationOptions.COMAdminActivationLocal);

            // These go through the property setters, which write to the same new entry.
            Deletable = true;
            ApplicationAccessChecksEnabled = false;

            // Commits the whole Applications collection, including the new entry.
            Save();

            // Registers an auto-start service named EvviriaAppService with normal error control;
            // the empty and null arguments leave dependencies and account unspecified.
            COMAdminObj.CreateServiceForApplication(_appId, "EvviriaAppService", "SERVICE_AUTO_START", "SERVICE_ERROR_NORMAL",
                                                     "", null, null, false);
            Changeable = false;  // should set false after create.
        }
        /// <summary>
        /// Only drops this instance's references; nothing is removed from or saved to the catalog.
        /// Afterwards, members that read _app, _apps or _cat throw NullReferenceException.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_app!= null)
            {
                _app = null;
            }
            if (_apps != null)
            {
                _apps = null;
            }
            if (_cat != null)
            {
                _cat = null;
            }
        }

        /// <summary>
        /// create application on remote sever
        /// </summary>
        /// <param name="remoteServer">remote sever ip address</param>
        /// <param name="appId">COM+ application id</param>
        /// <param name="appName">COM+ application name</param>
        /// <param name="appDescription">COM+ application description</param>
        /// <returns></returns>
        public static ComApplication Create(string remoteServer, string appId, string appName, string appDescription)
        {
            ComApplication comp = new ComApplication(remoteServer, appId, appName, appDescription);
            comp._InnerCreate();

            return comp;
        }

        /// <summary>
        /// create application (local)
        /// </summary>
        /// <param name="appId"></param>
        /// <param name="appName"></param>
        /// <param name="appDescription"></param>
        /// <returns></returns>
        public static ComApplication Create(string appId, string appName, string appDescription)
        {
            ComApplication comp = new ComApplication(appId, appName, appDescription);
            comp._InnerCreate();

            return comp;
        }

        /// <summary>
        /// Delete exist application
        /// </summary>
        /// <param name="appId"></param>
        /// <param name="appName"></param>
        public static void Delete(string appId, string appName)
        {
            ComApplication comp = new ComApplication(appId, appName,"");
            comp.Delete();
        }
        /// <summary>
        /// Delete exist application
        /// </summary>
        /// <param name="remoteServer"></param>
        /// <param name="appId"></param>
        /// <param name="appName"></param>
        public static void Delete(string remoteServer, string appId, string appName)
        {
            ComApplication comp = new ComApplication(remoteServer, appId, appName, "");
            comp.Delete();
        }
        /// <summary>
        /// The out instance is set even when the result is false, still holding the loaded catalog,
        /// so the caller can reuse or dispose it.
        /// </summary>
        public static bool IsExistApplication(string remoteServer, string appId, string appName, out ComApplication exsitApp)
        {
            exsitApp = new ComApplication(remoteServer, appId,appName,"");
            exsitApp.RetrieveAppObj();

            if (exsitApp._app == null)
            {
                return false;
            }

            return true;
        }
        public static bool IsExistApplication(string appId, string appName, out ComApplication exsitApp)
        {
            exsitApp = new ComApplication(appId, appName, "");
            exsitApp.RetrieveAppObj();

            if (exsitApp._app == null)
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// The application is shut down by ID before its entry is removed, and SaveChanges commits
        /// the removal. Remove uses the index counted by RetrieveAppObj just above, so the
        /// collection must not change in between.
        /// </summary>
        public void Delete()
        {
            RetrieveAppObj();
            if (_app == null)
            {
                return;
            }
            _app = null;
            COMAdminObj.ShutdownApplication(_appId);
            _apps.Remove(_index);
            _apps.SaveChanges();

            Dispose();
        }

        public void Save()
        {
            // Commits every pending change in the shared Applications collection, not just this
            // entry's.
            _apps.SaveChanges();
        }

        /// <summary>
        /// Always reads the local catalog. Every item shares one catalog and collection, so Save on
        /// one commits pending edits of all. _appId is filled in, so later lookups match by ID and
        /// name.
        /// </summary>
        public static IList<ComApplication> QueryApplications()
        {
            List<ComApplication> apps = new List<ComApplication>();

            COMAdminCatalog cat = new COMAdminCatalogClass();

            var newapps = cat.GetCollection(C_APPLICATIONS) as COMAdminCatalogCollection;
            newapps.Populate();

            int index = 0;
            ComApplication newapp;

            foreach (COMAdminCatalogObject app in newapps)
            {
                newapp = new ComApplication();
                newapp._app = app;
                newapp._appName = app.Name as string;
                newapp._appId = app.Key as string;
                newapp._apps = newapps;
                newapp._cat = cat;
                // Mirrors enumeration order; Delete recomputes it anyway through RetrieveAppObj.
                newapp._index =index;
                index++;

                apps.Add(newapp);
            }

            return apps;
        }
        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            return;
        }

        #endregion
        #region Private construct method
        /// <summary>
        /// Loads the local catalog at once, so construction fails if the COM+ catalog cannot be
        /// reached. It does not look up the application; RetrieveAppObj does that.
        /// </summary>
        public ComApplication(string appId, string appName, string appDescription) : this()
        {
            this._appName = appName;
            this._appId = appId;
            this._appDescription = appDescription;
            try
            {
                _InitialCOMManager();
            }
            catch(Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// _remoteServer is set before _InitialCOMManager so the catalog connects to that server
        /// instead of the local one.
        /// </summary>
        public ComApplication(string remoteServer, string appId, string appName, string appDescription)
            : this()
        {
            this._appName = appName;
            this._appId = appId;
            this._appDescription = appDescription;
            this._remoteServer = remoteServer;

            try
            {
                _InitialCOMManager();
            }
            catch (Exception e)
            {
                throw e;
            }

        }
        #endregion
        /// <summary>
        /// Used by QueryApplications, which sets every field itself, and chained by the public
        /// constructors; it does not load the catalog.
        /// </summary>
        internal ComApplication()
        { }
    }
}
