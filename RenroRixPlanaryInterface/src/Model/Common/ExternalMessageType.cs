namespace RenroRix.PlanaryInterface.Model.Common
{
    /// <summary>
    /// Identifies the type of message being sent from the app to the planary server or in reverse
    /// </summary>
    public enum ExternalMessageType
    {
        #region To External App
        /// <summary>
        /// Filled regions were deleted by the user from the graphical user interface 
        /// </summary>
        RevitFilledRegionDeleted,

        /// <summary>
        /// Filled Regions are updated in the planary model, ready to be sent to the extenal app for validation
        /// </summary>
        RevitFilledRegionsModified,

        /// <summary>
        /// Sent after every startup of the external client app to configure the screen and data tabs according to preferences and settings
        /// </summary>
        ToPlanarySetExternalAppConfiguration,

        /// <summary>
        /// Sent after the request is done within the external app
        /// </summary>
        OnProjectSavedSuccessfully,

        /// <summary>
        /// Sent after the request is done within the external app
        /// </summary>
        RevitExportExcelDone,

        /// <summary>
        /// Sent after the request is done within the external app
        /// </summary>
        RevitExportMassDone,

        /// <summary>
        /// Sent after the request is done within the external app
        /// </summary>
        RevitExportLevelsDone,

        /// <summary>
        /// Sent after the request is done within the external app
        /// </summary>
        RevitLicenseStatus,

        /// <summary>
        /// Implemented in v4.0.7
        /// Sent after the request is done within the external app
        /// </summary>
        RevitOnMarkerSet,

        /// <summary>
        /// Implemented in v4.0.7
        /// Sent after the request is done within the external app
        /// </summary>
        RevitCreateTopographyDone,

        /// <summary>
        /// Asks the external app to close the Planary window.
        /// </summary>
        RevitClosePlanary,

        /// <summary>
        /// Implemented in v4.1
        /// Sent after the request is done within the external app
        /// </summary>
        RevitDuplicateProjectWithGeometryDone,
        
        /// <summary>
        /// Implemented in v4.7
        /// Picked Components transfered to Planary to add as a Land or Site
        /// </summary>
        RevitComponentsPicked,
        #endregion

        #region To Planary Server
        /// <summary>
        /// Planary Opened in the External app
        /// </summary>
        PlanaryOnLoad,

        /// <summary>
        /// Planary Closed in the External app
        /// </summary>
        PlanaryOnUnLoad,

        /// <summary>
        /// Request make up a mass, returns Buildings and FilledRegions
        /// </summary>
        GenerateMass,

        /// <summary>
        /// Request make up levels, returns buildings and FilledRegions
        /// </summary>
        GenerateLevels,

        /// <summary>
        /// Generate an excel spreadsheet from Planary Cloud
        /// </summary>
        GenerateExcel,

        /// <summary>
        /// Client requests a single component pick action 
        /// </summary>
        OnPickComponent,

        /// <summary>
        /// Triggered when the user deletes an element in the external app
        /// </summary>
        OnComponentDeleted,

        /// <summary>
        /// External app element selected
        /// </summary>
        OnComponentSelected,

        /// <summary>
        /// After version 4.0.7, this will be treated as an action from/to the external app, allowong either to send events and update each other
        /// </summary>
        PlanarySetMarker,

        /// <summary>
        /// Implemented in v5.0.8
        /// Import 2D Map from Planary
        /// </summary>
        PlanaryImport2DMarker,

        /// <summary>
        /// Implemented in v4.1
        /// Generate a new revit project, copy tabs from selected filled regions and send the geometry updates request
        /// </summary>
        DuplicateProjectWithGeometry,

        /// <summary>
        /// Asks for the Planary state to be synchronised with a linked element.
        /// </summary>
        RequestSyncWithLinkedElement,

        /// <summary>
        /// Carries a GenerateTopographyRequest. Values follow declaration order, so adding members
        /// anywhere but the end changes the numbers of the ones after it.
        /// </summary>
        CreateTopographyRequest
        #endregion
    }
}
