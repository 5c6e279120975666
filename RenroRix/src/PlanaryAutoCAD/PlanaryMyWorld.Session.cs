using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using RenroRix.PlanaryAutoCAD;
using RenroRix.PlanaryAutoCAD.Common.Licensing;
using RenroRix.PlanaryAutoCAD.Common.Licensing.Pojo;
using RenroRix.PlanaryInterface.Model.GenerateExcel;
using RenroRix.PlanaryInterface.Pipes;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using RenroRix.PlanaryAutoCAD.Common;
using ApplicationServices = Autodesk.AutoCAD.ApplicationServices;

namespace PlanaryAutoCAD
{
    public partial class PlanaryMyWorld
    {
        private PlanaryPipeServer planaryService;

        /// <summary>
        /// Opens Planary once the licence allows it. Does nothing while a session is open or
        /// starting.
        /// </summary>
        [CommandMethod("PLANARY")]
        public void OpenPlanary()
        {
            if (pendingStartup || planaryService != null)
            {
                return;
            }
            Assembly assembly = Assembly.GetAssembly(typeof(ApplicationMain));
            LicenseValidationResult result = LicenseValidator.LaunchLicenseValidation(assembly, out EndUserInformation endUserInformation, out DialogActionTaken dialogAction);
            if (result != LicenseValidationResult.Valid && dialogAction != DialogActionTaken.Continue)
            {
                return;
            }
            licenseKeyInvalid = result != LicenseValidationResult.Valid;
            LicenseValidator.MonitorEntitlements(assembly, OnLicenseValidated);
            StartSession(endUserInformation);
        }

        /// <summary>
        /// Starts Planary for the active document and follows the drawing's changes. Must run on
        /// the host's UI thread, whose message loop then serves Planary's requests.
        /// </summary>
        public void StartSession(EndUserInformation endUserInformation)
        {
            pendingStartup = true;
            AutoCadDocument = ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            uiControl = new Control();
            // Invoke needs the window handle, so it is made here, on the UI thread.
            _ = uiControl.Handle;
            XDatabaseElementIdMap = new Dictionary<ObjectId, ObjectId>();
            trackedTypeList = new List<Type> { typeof(Polyline), typeof(Hatch), typeof(Line), typeof(BlockReference) };
            AssemblyResolver.Register();
            AutoCadDocument.CommandWillStart += Editor_CommandWillStart;
            AutoCadDocument.CommandEnded += Editor_CommandEnded;
            AutoCadDocument.BeginDocumentClose += InitPlanaryMyWorld;
            AutoCadDocument.Database.ObjectModified += CurrentDatabase_ObjectModified;
            AutoCadDocument.Database.ObjectErased += CurrentDatabase_ObjectErased;
            AutoCadDocument.Database.BeginDeepCloneTranslation += Database_BeginDeepCloneTranslation;
            planaryService = new PlanaryPipeServer
            {
                ComponentPicked = OnAddComponentRequest,
                ComponentDeleted = OnComponentDeleteRequest,
                ComponentsSelected = OnSelectElementsRequest,
                PlanaryLoaded = () => OnServiceConnected(endUserInformation),
                MarkerSetRequested = OnPlaceMarkerRequest,
                PlanaryUnloaded = OnServiceClosed,
                TopographyRequested = OnGenerateTopographyRequest,
                ExcelRequested = OnGenerateExcelRequest,
                Import2DMapRequested = OnImport2DMapRequest,
                SyncWithLinkedElementRequested = OnRebuildRequest,
            };
        }

        /// <summary>
        /// Writes the workbook, with the drawing's name as the model name.
        /// </summary>
        public void GenerateExcel(GenerateExcelRequest request, string fileName)
        {
            RenroRix.PlanaryInterface.GenerateExcel.ExportToExcel(fileName, AutoCadDocument.Name, request);
        }
    }
}
