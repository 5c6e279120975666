/*
 * Keeps an external planning service in step with geometry the user links in the active AutoCAD
 * drawing. Linked polylines, circles and hatches are held as filled-region entries, and linked
 * lines as line entries, each with its block handles and a transform. Command-end, modify and
 * erase events refresh or prune those lists. They then push full snapshots or deletion lists
 * through planaryService. Service requests arrive off the UI thread and are marshalled through
 * uiControl.Invoke under PlanaryThreadLock, where they pick entities, place a marker block, import
 * a raster map, build a terrain mesh or export to Excel. Geometry reaches the service as X,Y
 * points after the block, plane and UCS matrices, tagged with units mapped from the drawing's
 * INSUNITS.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;
using RenroRix.PlanaryAutoCAD.Common.Licensing;
using RenroRix.PlanaryAutoCAD.Common.Licensing.Pojo;
using RenroRix.PlanaryInterface;
using RenroRix.PlanaryInterface.Model;
using RenroRix.PlanaryInterface.Model.GenerateExcel;
using Microsoft.Win32;
using shortid;
using shortid.Configuration;
using StringDecoding;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using UnitsNet;
using UnitsNet.Units;
using ApplicationServices = Autodesk.AutoCAD.ApplicationServices;
using MethodInvoker = System.Windows.Forms.MethodInvoker;
using Process = System.Diagnostics.Process;
using Rectangle = System.Drawing.Rectangle;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using Window = Autodesk.AutoCAD.Windows.Window;
using RenroRix.PlanaryAutoCAD.Common;

namespace PlanaryAutoCAD
{
    public partial class PlanaryMyWorld
    {
        #region Private Constants

        /// <summary>
        /// Window-position flags for the SetWindowPos calls in BringAutoCadToFront; only the
        /// combined value below is passed in this code.
        /// </summary>
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        /// <summary>
        /// Bitwise OR of the two flags above, so SetWindowPos changes only the z-order and ignores
        /// the position and size arguments, which are passed as zeros.
        /// </summary>
        private const uint SWP_NOMOVE_NOSIZE = 0x0003;
        /// <summary>
        /// Vertex limit above which a picked polyline or hatch needs the user's confirmation. For a
        /// polyline it is compared with NumberOfVertices; for a hatch it is compared with the
        /// summed vertex count of its polyline loops.
        /// </summary>
        private const uint AutoCADHatchPolylineMaxVertices = 500;
        /// <summary>
        /// Name of the block definition that GetMarker searches model space for and that
        /// OnPlaceMarkerRequest creates. Both sides must use the same name, or an existing marker
        /// is no longer found and a second one gets created.
        /// </summary>
        private const string PlanaryMarkBlockName = "PlanaryLocationMarker";

        /// <summary>
        /// Insert-after handle that puts the window in the topmost z-order band, above every window
        /// that is not topmost.
        /// </summary>
        static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);

        /// <summary>
        /// Insert-after handle that moves the window back out of the topmost band without sending
        /// it to the bottom.
        /// </summary>
        static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);

        #endregion

        #region Fields

        /// <summary>
        /// Control whose Invoke runs each service callback on the thread that created it. The
        /// callbacks rely on this to touch the drawing and show dialogs from the AutoCAD UI thread.
        /// </summary>
        private Control uiControl;
        /// <summary>
        /// The drawing whose database events are handled and whose units, block table and model
        /// space are used by the conversions and by the insertions below.
        /// </summary>
        private Document AutoCadDocument;
        /// <summary>
        /// Last known license state. It is sent in the configuration when the service connects, and
        /// OnLicenseValidated compares it with the new state to decide whether to notify.
        /// </summary>
        private bool licenseKeyInvalid;
        /// <summary>
        /// Source-to-clone id pairs recorded during deep clone. FindObjectId follows them to find
        /// the live object for a tracked entry. Editor_CommandEnded clears the map after
        /// re-resolving, and OnServiceConnected clears it on a new connection.
        /// </summary>
        private Dictionary<ObjectId, ObjectId> XDatabaseElementIdMap;
        private GenerationOptions shortIdOptions;
        /// <summary>
        /// Static, so every instance shares it; OnServiceConnected clears it when a connection
        /// comes up.
        /// </summary>
        private static bool pendingStartup;
        /// <summary>
        /// Runtime types the modify and erase handlers react to. The check is an exact GetType
        /// match, so an object whose type is only derived from a listed type is ignored.
        /// </summary>
        private List<Type> trackedTypeList;
        /// <summary>
        /// Raised only while OnPlaceMarkerRequest writes the marker, so the modify and erase
        /// handlers skip that work. It is lowered again in that method's finally block.
        /// </summary>
        private bool blockEditor;
        /// <summary>
        /// True from the start of an ERASE command until Editor_CommandEnded finishes;
        /// CurrentDatabase_ObjectErased acts only while it is set.
        /// </summary>
        private bool eraseCommandActive;
        /// <summary>
        /// Lock taken by every service callback, by the service shutdown thread and by the license
        /// notification, so these never overlap with one another.
        /// </summary>
        private object PlanaryThreadLock = new object();
        /// <summary>
        /// Linked filled regions. Each entry holds a hatch, a boundary curve or both, plus tab id,
        /// planary id, block handles and transform. Most handlers replace the list with a filtered
        /// copy instead of editing it in place, so an earlier reference to the list goes stale.
        /// </summary>
        private List<HatchSelection> PlanaryFilledRegions = new List<HatchSelection>();
        /// <summary>
        /// Linked lines, kept and pruned the same way as the filled regions.
        /// </summary>
        private List<LineSelection> PlanaryLines = new List<LineSelection>();

        #endregion

        /// <summary>
        /// Leaves uiControl, AutoCadDocument, XDatabaseElementIdMap and trackedTypeList unassigned;
        /// every handler below dereferences them, so they must be set before any event or service
        /// callback fires.
        /// </summary>
        public PlanaryMyWorld()
        {
        }

        #region DLL Imports

        /// <summary>
        /// Win32 activation call; BringAutoCadToFront uses it between the two topmost toggles.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr windowHandle);

        /// <summary>
        /// Win32 call used here only to switch the AutoCAD main window into and out of the topmost
        /// band.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern bool SetWindowPos(IntPtr hwnd, IntPtr hwndInsertAfter, int x, int y, int width, int height, uint flags);

        #endregion

        #region Private Methods

        /// <summary>
        /// Remember that an erase command is running, so that erased objects are synchronized.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Editor_CommandWillStart(object sender, CommandEventArgs e)
        {
            // The global command name is the untranslated one, so the match also holds in
            // localized AutoCAD.
            if (e.GlobalCommandName == StringTable.CommandERASE())
            {
                eraseCommandActive = true;
            }
        }

        /// <summary>
        /// Rebuild PlanaryMyWorld when a command is executed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Editor_CommandEnded(object sender, CommandEventArgs e)
        {
            // Entries gathered here are reported to the service as deleted. An entry can land here
            // after it was already dropped from the tracking list in the catch blocks below.
            List<HatchSelection> filledRegionMarkedForDeletion = new List<HatchSelection>();
            List<LineSelection> lineMarkedForDeletion = new List<LineSelection>();
            try
            {
                // Iterate through HatchSelection keep sync with AutoCAD.
                if (e.GlobalCommandName == StringTable.CommandPURGE()
                    || e.GlobalCommandName == StringTable.CommandAE()
                    || e.GlobalCommandName == StringTable.CommandDBCONNECTMANAGER())
                {
                    // Re-resolution through the clone map happens only after these three commands.
                    // After any other command the stored objects are used as they are, and only
                    // the erased filter below applies.
                    using (var tr = AutoCadDocument.Database.TransactionManager.StartTransaction())
                    {
                        #region Filled Region
                        foreach (var planaryFilledRegionInquiry in PlanaryFilledRegions)
                        {
                            // An entry with a hatch is looked up through the hatch; a
                            // boundary-only entry is looked up through its curve.
                            DBObject element = null;
                            if (planaryFilledRegionInquiry.Hatch != null)
                            {
                                element = planaryFilledRegionInquiry.Hatch;
                            }
                            else
                            {
                                element = planaryFilledRegionInquiry.Boundary;
                            }
                            // FindObjectId returns the id itself when the clone map has nothing
                            // for it, so a null id here only comes from a stored object that has
                            // no database id, and the entry is then treated as deleted.
                            var ObjId = FindObjectId(element.ObjectId);
                            if (ObjId == default(ObjectId))
                            {
                                filledRegionMarkedForDeletion.Add(planaryFilledRegionInquiry);
                            }
                            else
                            {
                                try
                                {
                                    // The reopened object replaces the stored instance, so later
                                    // reads use the live object under its current id. Only the
                                    // field that matches the stored element's kind is refreshed;
                                    // for a hatch entry the boundary stays as it was.
                                    if (element is Curve)
                                    {
                                        Curve curve = tr.GetObject(ObjId, OpenMode.ForRead) as Curve;
                                        planaryFilledRegionInquiry.Boundary = curve;
                                    }
                                    else if (element is Hatch)
                                    {
                                        Hatch hatch = tr.GetObject(ObjId, OpenMode.ForRead) as Hatch;
                                        planaryFilledRegionInquiry.Hatch = hatch;
                                    }
                                }
                                catch (System.Exception exception)
                                {
                                    // A tracked object that cannot be read back is dropped from
                                    // tracking and reported as deleted.
                                    MessageBox.Show($"Error on getting data from file, updating to the current model data.{Environment.NewLine}" +
                                        $"Message:{exception.Message}{Environment.NewLine}" +
                                        $"Stack Trace:{exception.StackTrace}");
                                    // Assigning a filtered copy leaves the list being enumerated
                                    // untouched, so the loop keeps going over the old list without
                                    // an enumeration error.
                                    PlanaryFilledRegions = PlanaryFilledRegions.Where(item => item != planaryFilledRegionInquiry).ToList();
                                    filledRegionMarkedForDeletion.Add(planaryFilledRegionInquiry);
                                }
                            }
                        }
                        #endregion
                        #region Lines
                        // Iterate through LineSelection keep sync with AutoCAD
                        foreach (var planaryLineInquiry in PlanaryLines)
                        {
                            // Line entries are re-resolved through the clone map in the same way
                            // as boundary curves.
                            var ObjId = FindObjectId(planaryLineInquiry.Line.ObjectId);
                            if (ObjId == default(ObjectId))
                            {
                                lineMarkedForDeletion.Add(planaryLineInquiry);
                            }
                            else
                            {
                                try
                                {
                                    var line = tr.GetObject(ObjId, OpenMode.ForRead) as Line;
                                    planaryLineInquiry.Line = line;
                                }
                                catch (System.Exception exception)
                                {
                                    MessageBox.Show($"Error on getting data from file, updating to the current model data.{Environment.NewLine}" +
                                        $"Message:{exception.Message}{Environment.NewLine}" +
                                        $"Stack Trace:{exception.StackTrace}");
                                    PlanaryLines = PlanaryLines.Where(item => item != planaryLineInquiry).ToList();
                                    lineMarkedForDeletion.Add(planaryLineInquiry);
                                }
                            }
                        }
                        #endregion
                        // The clone map is only valid for the command that produced it, so it is
                        // cleared once every tracked entry has been re-resolved.
                        XDatabaseElementIdMap.Clear();
                        // The transaction only read objects, so committing it just ends it; the
                        // changes are to the in-memory entries.
                        tr.Commit();
                    }
                }

                // Planary ids to report as deleted, filled regions first and then lines, sent in
                // one call.
                var notificationTexts = new List<string>();

                // Erased objects are collected as deletions before the list is filtered, so the
                // service is told which ids went away.
                filledRegionMarkedForDeletion.AddRange(PlanaryFilledRegions.Where(fillRegion =>
                    (fillRegion.Hatch != null && fillRegion.Hatch.IsErased)
                    || (fillRegion.Boundary != null && fillRegion.Boundary.IsErased)).ToList());
                // An entry survives while at least one of its hatch or boundary is present and not
                // erased.
                PlanaryFilledRegions = PlanaryFilledRegions.Where(fillRegion =>
                    (fillRegion.Hatch != null && !fillRegion.Hatch.IsErased)
                    || (fillRegion.Boundary != null && !fillRegion.Boundary.IsErased)).ToList();
                if (filledRegionMarkedForDeletion.Count > 0)
                {
                    notificationTexts.AddRange(filledRegionMarkedForDeletion.Select(filledRegion => filledRegion.PlanaryId).ToList());
                }

                // Line entries with an erased line are reported and then dropped, in the same
                // order as the filled regions above.
                lineMarkedForDeletion.AddRange(PlanaryLines.Where(lineInquiry => lineInquiry.Line.IsErased).ToList());
                PlanaryLines = PlanaryLines.Where(lineInquiry => !lineInquiry.Line.IsErased).ToList();
                if (lineMarkedForDeletion.Count > 0)
                {
                    notificationTexts.AddRange(lineMarkedForDeletion.Select(line => line.PlanaryId).ToList());
                }

                if (notificationTexts.Count > 0)
                {
                    // Deletions are sent before the rebuild, so the rebuild snapshot no longer
                    // contains them.
                    planaryService.SendFilledRegionsDeleted(notificationTexts);
                }

                // The rebuild runs after every command, not only the three above, so the service
                // receives a fresh full snapshot each time a command ends.
                Rebuild_PlanaryMyWorld();
            }
            catch (System.Exception err)
            {
                // Failures, including those from the service calls, are shown and swallowed so the
                // finished command is not affected.
                MessageBox.Show($"Error updating change to the server: {err.Message}{Environment.NewLine} {err.StackTrace}");
            }
            // The erase flag is reset even when syncing throws, so later erasures outside ERASE
            // are not treated as user deletions.
            eraseCommandActive = false;
        }

        /// <summary>
        /// Go through each planary item, and rebuild PlanaryMyWorld from it.
        /// </summary>
        private void Rebuild_PlanaryMyWorld()
        {
            // Every transform is rebuilt from the stored block handles first, so a moved or
            // rotated enclosing block reference shows up in this snapshot.
            foreach (var filledRegionInquiry in PlanaryFilledRegions)
            {
                Entity entity;
                // The hatch is passed when present. CalculateOffset reads only the handle list, so
                // the choice of entity does not change the matrix.
                if (filledRegionInquiry.Hatch == null)
                {
                    entity = filledRegionInquiry.Boundary;
                }
                else
                {
                    entity = filledRegionInquiry.Hatch;
                }

                filledRegionInquiry.Transform = CalculateOffset(entity, filledRegionInquiry.BlockIds);
            }

            // Each entry is converted with its freshly computed transform. The snapshot always
            // covers every tracked entry, not only the changed ones.
            var filledRegions = PlanaryFilledRegions.Select(ConvertToPlanaryFilledRegion).ToList();
            foreach (var lineInquiry in PlanaryLines)
            {
                lineInquiry.Transform = CalculateOffset(lineInquiry.Line, lineInquiry.BlockIds);
            }
            var lines = PlanaryLines.Select(ConvertToPlanaryLine).ToList();

            PlanaryFilledRegionUpdateRequest planaryFilledRegionUpdateRequest = new PlanaryFilledRegionUpdateRequest();
            planaryFilledRegionUpdateRequest.FilledRegions = filledRegions;
            planaryFilledRegionUpdateRequest.Lines = lines;
            // Units are read on every rebuild, so a change to the drawing's INSUNITS reaches the
            // service with the next snapshot.
            GetIndUnits(AutoCadDocument, out string unitStr, out string areaStr);
            planaryFilledRegionUpdateRequest.LengthUnits = unitStr;
            planaryFilledRegionUpdateRequest.AreaUnits = areaStr;

            // The marker location is optional; when model space has no marker reference, the field
            // stays unset.
            var Marker = GetMarker();
            if (Marker != null)
            {
                planaryFilledRegionUpdateRequest.ExternalAppMarkerLocation = new PlanaryPoint() { X = Marker.Position.X, Y = Marker.Position.Y };
            }

            // Sent even when both lists are empty, so units and marker position still reach the
            // service.
            planaryService.SendFilledRegionsModified(planaryFilledRegionUpdateRequest);
        }

        /// <summary>
        /// Follow the ids recorded during deep clone to find the object that currently stands for the given one.
        /// </summary>
        /// <param name="objectId"></param>
        /// <returns></returns>
        private ObjectId FindObjectId(ObjectId objectId)
        {
            ObjectId current = objectId;
            // Works on a copy because pairs are removed as they are followed, and the shared map
            // must stay complete for the other entries resolved after this one.
            var idMap = new Dictionary<ObjectId, ObjectId>(XDatabaseElementIdMap);
            // A direct key hit returns the mapped id at once, without the erased checks used in
            // the walk below.
            if (idMap.ContainsKey(objectId))
            {
                return idMap[objectId];
            }
            // Each pass removes one pair, so the walk ends after at most as many steps as the map
            // has pairs, even when ids form a cycle.
            while (idMap.Count > 0)
            {
                // The pair whose value is the current id is looked for first, because the current
                // id may be the clone. Failing that, the pair whose key is the current id is used.
                var pair = idMap.Where(item => item.Value == current).FirstOrDefault();
                // A default pair means no match, since FirstOrDefault on a dictionary yields a
                // pair with a null key.
                if (pair.Key == default(ObjectId))
                {
                    pair = idMap.Where(item => item.Key == current).FirstOrDefault();
                    if (pair.Key == default(ObjectId))
                    {
                        // No remaining pair mentions the current id, so the chain ends here.
                        break;
                    }
                }
                idMap.Remove(pair.Key);
                // The key side is returned when it is alive, otherwise the value side. When both
                // are erased the walk continues from the key. Example: with pairs A→B and B→C, B
                // erased and C alive, starting at C finds B→C, skips B and returns C.
                if (!pair.Key.IsErased && !pair.Key.IsEffectivelyErased)
                {
                    return pair.Key;
                }
                if (!pair.Value.IsErased && !pair.Value.IsEffectivelyErased)
                {
                    return pair.Value;
                }
                current = pair.Key;
            }
            // When the chain runs out, the last id reached is returned even if erased; for an id
            // that appears nowhere in the map this is the input itself.
            return current;
        }

        /// <summary>
        /// Bring the AutoCAD main window to the front.
        /// </summary>
        public void BringAutoCadToFront()
        {
            // Main window of the running process, which hosts AutoCAD because this code runs
            // inside it.
            IntPtr windowHandle = Process.GetCurrentProcess().MainWindowHandle;
            // Toggling topmost around SetForegroundWindow lifts the window above others, then
            // returns it to the normal band so it does not stay permanently on top.
            SetWindowPos(windowHandle, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE_NOSIZE);
            SetForegroundWindow(windowHandle);
            SetWindowPos(windowHandle, HWND_NOTOPMOST, 0, 0, 0, 0, SWP_NOMOVE_NOSIZE);
        }

        /// <summary>
        /// Updates the entry's block ids and converts the line ends using its block matrix and the
        /// current UCS. Only X and Y are kept.
        /// </summary>
        public PlanaryLine ToPlanaryLine(LineSelection lineInquiry, List<long> blockIds)
        {
            // Converts one line entry into the service model. The entry's stored transform must be
            // current, because it is read here and not recomputed.
            PlanaryLine planaryLine = new PlanaryLine();
            // Side effect: the entry's block handles are replaced by the given list. Callers pass
            // either the entry's own list or the list from the pick that created it.
            lineInquiry.BlockIds = blockIds;
            Point3d startPoint = lineInquiry.Line.StartPoint;
            // The stored block transform is combined with the current UCS matrix for each end
            // point, so the same drawing gives different points under a different UCS.
            Point3d startPointNcs = startPoint.TransformBy(AutoCadDocument.Editor.CurrentUserCoordinateSystem.PreMultiplyBy(lineInquiry.Transform));
            planaryLine.StartPoint = new PlanaryPoint() { X = startPointNcs.X, Y = startPointNcs.Y };
            Point3d endPoint = lineInquiry.Line.EndPoint;
            Point3d endPointNcs = endPoint.TransformBy(AutoCadDocument.Editor.CurrentUserCoordinateSystem.PreMultiplyBy(lineInquiry.Transform));
            planaryLine.EndPoint = new PlanaryPoint() { X = endPointNcs.X, Y = endPointNcs.Y };
            planaryLine.PlanaryId = lineInquiry.PlanaryId;
            // The line's handle is sent as the element id. OnAddComponentRequest later resolves
            // such ids through ExtractBlockEntity to relink without prompting.
            planaryLine.ElementId = lineInquiry.Line.Handle.Value;
            planaryLine.AutoCADBlockIds = blockIds;
            return planaryLine;
        }

        /// <summary>
        /// Prompts until the user picks a Line that passes the overlap check and is not already
        /// linked in the same tab, or cancels, which returns null. A line picked from an xref is
        /// copied into this drawing's model space so it can be tracked, and is then given an
        /// identity matrix and no block ids. A line inside local blocks keeps the nested transform
        /// and the handles of its containers.
        /// </summary>
        private Line PickLineForMapping(string expectedPlanaryTabId, out List<long> blockIds, out Matrix3d blockMatrix)
        {
            // Both outputs are set before prompting, so every return path, including a cancel,
            // leaves them defined.
            blockMatrix = default(Matrix3d);
            blockIds = new List<long>();
            var Editor = ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            // A nested pick reaches entities inside blocks and xrefs and reports the enclosing
            // references and the combined transform.
            var options = new PromptNestedEntityOptions(StringTable.EntityPickLinePoint());
            PromptNestedEntityResult promptNestedEntityResult = Editor.GetNestedEntity(options);
            bool isXrefModel = false;
            // Every rejected pick prompts again. Any status other than OK, such as a cancel, ends
            // the loop and returns null.
            while (promptNestedEntityResult.Status == PromptStatus.OK)
            {
                var selectedObjectId = promptNestedEntityResult.ObjectId;
                Line selectedLine;
                // The transaction belongs to the picked object's database, which for an xref pick
                // is not the drawing's own database.
                using (var tr = selectedObjectId.Database.TransactionManager.StartTransaction())
                {
                    selectedLine = tr.GetObject(selectedObjectId, OpenMode.ForRead) as Line;
                    // Non-line picks prompt again. The continue leaves the using block, which
                    // disposes the transaction without committing.
                    if (selectedLine == null)
                    {
                        Editor.WriteMessage(StringTable.EntityPickLinePointWrongAgain());
                        promptNestedEntityResult = Editor.GetNestedEntity(options);
                        continue;
                    }
                    tr.Commit();
                }
                // A line that fails LineSelection.IsValid is refused without a message; the prompt
                // simply repeats.
                if (!LineSelection.IsValid(selectedLine, AutoCadDocument.Editor))
                {
                    promptNestedEntityResult = Editor.GetNestedEntity(options);
                    continue;
                }
                // A duplicate is the same line id in the same tab, so one line may be linked once
                // in each tab.
                var existingLine = PlanaryLines.Where(planaryLineInquiry =>
                    planaryLineInquiry.Line.Id == selectedLine.Id && expectedPlanaryTabId == planaryLineInquiry.PlanaryTabId
                ).FirstOrDefault();
                if (existingLine != null)
                {
                    Editor.WriteMessage(StringTable.EntityPickLinePointWrongAnother());
                    promptNestedEntityResult = Editor.GetNestedEntity(options);
                    continue;
                }

                // A picked object from a different database than the drawing's means the pick came
                // from an xref.
                if (selectedObjectId.Database != AutoCadDocument.Database)
                {
                    isXrefModel = true;
                    // The copy is written from a modeless context, which needs the document lock.
                    using (AutoCadDocument.LockDocument())
                    {
                        ObjectId newObjectId;
                        using (var tr = AutoCadDocument.Database.TransactionManager.StartTransaction())
                        {
                            BlockTable blockTable = tr.GetObject(AutoCadDocument.Database.BlockTableId, OpenMode.ForWrite) as BlockTable;
                            if (blockTable == null)
                            {
                                MessageBox.Show(StringTable.Bug001());
                                return null;
                            }

                            BlockTableRecord modelSpace = tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
                            if (modelSpace == null)
                            {
                                MessageBox.Show(StringTable.Bug002());
                                return null;
                            }
                            //transform from xref to local database.
                            Point3d startPoint = selectedLine.StartPoint.TransformBy(AutoCadDocument.Editor.CurrentUserCoordinateSystem.PreMultiplyBy(promptNestedEntityResult.Transform));
                            Point3d endPoint = selectedLine.EndPoint.TransformBy(AutoCadDocument.Editor.CurrentUserCoordinateSystem.PreMultiplyBy(promptNestedEntityResult.Transform));
                            // The copy is a new Line built only from the two transformed end
                            // points; nothing else of the xref line is carried over.
                            using (Line replaceLine = new Line(startPoint, endPoint))
                            {
                                newObjectId = modelSpace.AppendEntity(replaceLine);
                                tr.AddNewlyCreatedDBObject(replaceLine, true);
                            }
                            tr.Commit();
                        }
                        // The line is reopened after the commit, so the returned object is the
                        // resident copy and not the source in the xref database.
                        using (var tr2 = AutoCadDocument.Database.TransactionManager.StartTransaction())
                        {
                            selectedLine = tr2.GetObject(newObjectId, OpenMode.ForRead) as Line;
                            tr2.Commit();
                        }
                    }
                    // The copy's end points already include the nested transform, so later
                    // conversions use the identity matrix for it.
                    blockMatrix = Matrix3d.Identity;
                }
                else
                {
                    // For a local pick, the nested transform is kept and applied to the points
                    // each time the line is converted.
                    blockMatrix = promptNestedEntityResult.Transform;
                }

                if (!isXrefModel)
                {
                    // Handles of the enclosing block references are stored in the order
                    // GetContainers returns them. CalculateOffset walks them in reverse to rebuild
                    // the transform later.
                    var containers = promptNestedEntityResult.GetContainers();
                    using (var tr = selectedObjectId.Database.TransactionManager.StartTransaction())
                    {
                        foreach (var container in containers)
                        {
                            BlockReference bl = tr.GetObject(container, OpenMode.ForRead) as BlockReference;
                            blockIds.Add(bl.Handle.Value);
                        }
                        tr.Commit();
                    }
                }
                return selectedLine;
            }

            return null;
        }

        /// <summary>
        /// When CAD trigger ObjectErased Event,the entity may be referenced by PlanaryMyWorld,we try to sync the change to PlanaryMyWorld
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CurrentDatabase_ObjectErased(object sender, ObjectErasedEventArgs e)
        {
            // Only erasures during an ERASE command are handled, and not while the marker is being
            // edited or the block editor is open. This keeps block redefinition and internal edits
            // from being reported as deletions.
            if (
                    !(
                        eraseCommandActive
                        && blockEditor == false
                        && !AcAeUtilities.IsInBlockEditor()
                    )
                    ||
                    !trackedTypeList.Contains(e.DBObject.GetType())
            )
            {
                return;
            }
            //When deleting a block reference, all the sub-elements would get erased,there is no way to know which sub-elements is really erased.
            if (e.DBObject is BlockReference br)
            {
                // Erasing a tracked entity that is not inside a block reference is handled by the
                // erased filter in Editor_CommandEnded. Here only the polylines, hatches and lines
                // inside the erased reference's definition are gathered, nested blocks included.
                var filledRegion = new List<Polyline>();
                var filledRegionHatches = new List<Hatch>();
                var lines = new List<Line>();
                // CollectEntities swallows AutoCAD read errors. A definition that cannot be read
                // therefore yields empty lists, and nothing is removed.
                CollectEntities(br.BlockTableRecord, filledRegion, filledRegionHatches, lines);

                //Locate all filled region referenced by PlanaryMyWorld
                var filledRegionIds = PlanaryFilledRegions.Where(planaryFilledRegionInquiry =>
                    planaryFilledRegionInquiry.BlockIds.Contains(e.DBObject.Handle.Value)
                    && (
                    filledRegion.Contains<Curve>(planaryFilledRegionInquiry.Boundary)
                    || filledRegionHatches.Contains(planaryFilledRegionInquiry.Hatch)
                    )).Select(item => item.PlanaryId).ToList();
                // An entry is removed only when it lists this reference's handle and its entity is
                // inside the definition, so the same entity linked through another reference
                // survives.
                PlanaryFilledRegions = PlanaryFilledRegions.Where(planaryFilledRegionInquiry => !filledRegionIds.Contains(planaryFilledRegionInquiry.PlanaryId)).ToList();

                //Locate all lines referenced by PlanaryMyWorld
                var lineIds = PlanaryLines.Where(planaryLineInquiry =>
                    planaryLineInquiry.BlockIds.Contains(e.DBObject.Handle.Value)
                    && lines.Contains(planaryLineInquiry.Line)
                ).Select(item => item.PlanaryId).ToList();
                PlanaryLines = PlanaryLines.Where(planaryLineInquiry => !lineIds.Contains(planaryLineInquiry.PlanaryId)).ToList();

                // Region ids come first and line ids after them in the list sent to the service.
                var totalRemovePlanaryIds = new List<String>();
                totalRemovePlanaryIds.AddRange(filledRegionIds);
                totalRemovePlanaryIds.AddRange(lineIds);

                // The deletion list is sent for every erased block reference, even when no tracked
                // entry matched it and the list is empty.
                this.planaryService.SendFilledRegionsDeleted(totalRemovePlanaryIds);
            }

        }
        /// <summary>
        /// When CAD trigger ObjectModified Event, the entity may be referenced by PlanaryMyWorld,we try to sync the change to PlanaryMyWorld
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CurrentDatabase_ObjectModified(object sender, ObjectEventArgs e)
        {

            // Modifications made while the marker is being placed or inside the block editor are
            // ignored.
            if (
                    !(
                        blockEditor == false
                        && !AcAeUtilities.IsInBlockEditor()
                    )
                    ||
                    !trackedTypeList.Contains(e.DBObject.GetType())
            )
            {
                return;
            }
            try
            {
                // Collects planary ids from every pruning step below; they are sent in one
                // deletion call at the end.
                List<string> markedForDeletion = new List<string>();

                // Entries whose stored object has lost its id are no longer backed by the
                // database. They are removed and reported as deleted before the modified object is
                // examined.
                List<string> idsOnStartUpdate = PlanaryFilledRegions.Where(planaryFilledRegionInquiry =>
                    (planaryFilledRegionInquiry.Boundary != null && planaryFilledRegionInquiry.Boundary.Id.IsNull)
                    || (planaryFilledRegionInquiry.Hatch != null && planaryFilledRegionInquiry.Hatch.Id.IsNull)
                    ).Select(item => item.PlanaryId).ToList();
                // Entries whose stored hatch or boundary has lost its id are reported and removed
                // before anything else is checked.
                markedForDeletion.AddRange(idsOnStartUpdate);
                PlanaryFilledRegions = PlanaryFilledRegions.Where(planaryFilledRegionInquiry => !idsOnStartUpdate.Contains(planaryFilledRegionInquiry.PlanaryId)).ToList();

                // The same rule applied to line entries.
                List<string> idsOnLineStartUpdate = PlanaryLines.Where(planaryLineInquiry => planaryLineInquiry.Line.Id.IsNull).Select(item => item.PlanaryId).ToList();
                markedForDeletion.AddRange(idsOnLineStartUpdate);
                PlanaryLines = PlanaryLines.Where(planaryLineInquiry => !idsOnLineStartUpdate.Contains(planaryLineInquiry.PlanaryId)).ToList();

                // Objects to re-examine. They are the modified object itself, or everything inside
                // a modified block reference's definition.
                var filledRegions = new List<Polyline>();
                var lines = new List<Line>();
                var filledRegionHatches = new List<Hatch>();
                if (e.DBObject is Polyline)
                {
                    // Pairs the modified polyline with the first region entry whose boundary
                    // compares equal to it with ==, or with null when none does.
                    var targetFilledRegion = new
                    {
                        Polyline = (Polyline)e.DBObject,
                        FilledRegionInquiry = PlanaryFilledRegions.Where(planaryFilledRegionInquiry =>
                            planaryFilledRegionInquiry.Boundary == (Polyline)e.DBObject
                        ).FirstOrDefault()
                    };
                    // A tracked polyline that fails the hatch overlap check is dropped and
                    // reported. Untracked polylines still pass through, and are ignored below
                    // because no entry matches them.
                    if (targetFilledRegion.FilledRegionInquiry != null
                        && !HatchSelection.IsValid(targetFilledRegion.Polyline, AutoCadDocument.Editor))
                    {
                        PlanaryFilledRegions = PlanaryFilledRegions.Where(planaryFilledRegionInquiry =>
                            planaryFilledRegionInquiry != targetFilledRegion.FilledRegionInquiry
                        ).ToList();

                        markedForDeletion.Add(targetFilledRegion.FilledRegionInquiry.PlanaryId);
                    }
                    else
                    {
                        filledRegions.Add(targetFilledRegion.Polyline);
                    }
                }

                // Hatches go through the same validity check as polylines, matched against the
                // entries' hatch field.
                if (e.DBObject is Hatch)
                {
                    var targetFilledRegionHatch = new
                    {
                        Hatch = (Hatch)e.DBObject,
                        FilledRegionInquiry = PlanaryFilledRegions.Where(planaryFilledRegionInquiry =>
                            planaryFilledRegionInquiry.Hatch == (Hatch)e.DBObject
                        ).FirstOrDefault()

                    };
                    if (targetFilledRegionHatch.FilledRegionInquiry != null
                        && !HatchSelection.IsValid(targetFilledRegionHatch.Hatch, AutoCadDocument.Editor))
                    {
                        PlanaryFilledRegions = PlanaryFilledRegions.Where(planaryFilledRegionInquiry =>
                            planaryFilledRegionInquiry != targetFilledRegionHatch.FilledRegionInquiry
                        ).ToList();

                        markedForDeletion.Add(targetFilledRegionHatch.FilledRegionInquiry.PlanaryId);
                    }
                    else
                    {
                        filledRegionHatches.Add(targetFilledRegionHatch.Hatch);
                    }
                }

                // Lines go through the same check, against LineSelection.IsValid and the line
                // entries.
                if (e.DBObject is Line)
                {
                    var targetLine = new
                    {
                        Line = (Line)e.DBObject,
                        LineInquiry = PlanaryLines.Where(planaryLineInquiry =>
                            planaryLineInquiry.Line == (Line)e.DBObject
                        ).FirstOrDefault()
                    };
                    if (targetLine.LineInquiry != null
                        && !LineSelection.IsValid(targetLine.Line, AutoCadDocument.Editor))
                    {
                        PlanaryLines = PlanaryLines.Where(planaryLineInquiry =>
                            planaryLineInquiry != targetLine.LineInquiry
                        ).ToList();

                        markedForDeletion.Add(targetLine.LineInquiry.PlanaryId);
                    }
                    else
                    {
                        lines.Add(targetLine.Line);
                    }
                }

                // The compound transform of a modified block reference is applied directly to
                // entries that list this reference. Other entries recompute their matrix from
                // their stored block ids.
                Matrix3d blockReferenceMatrix = default(Matrix3d);
                if (e.DBObject is BlockReference)
                {
                    BlockReference br = (BlockReference)e.DBObject;
                    // For entries that list this reference's handle, the stored transform becomes
                    // this matrix alone, instead of a product over all their handles.
                    blockReferenceMatrix = br.CompoundObjectTransform;
                    // The definition's contents are added to the same lists, so the loops below
                    // treat entities inside the block like a directly modified entity.
                    CollectEntities(br.BlockTableRecord, filledRegions, filledRegionHatches,
                        lines);
                }

                // Set when a tracked entity was touched and is still valid; only then is a
                // snapshot sent.
                bool regenRequired = false;
                foreach (var filledRegion in filledRegions)
                {
                    // A polyline that no entry tracks finds nothing and is skipped.
                    var fillRegionInquiry = PlanaryFilledRegions.Where(planaryFilledRegionInquiry =>
                        planaryFilledRegionInquiry.Boundary == filledRegion
                    ).FirstOrDefault();
                    if (fillRegionInquiry != null)
                    {
                        //Compound object transformation support for AE-INF blocks.
                        if (
                        blockReferenceMatrix != default(Matrix3d) &&
                        fillRegionInquiry.BlockIds.Contains(e.DBObject.Handle.Value)
                       )
                        {
                            fillRegionInquiry.Transform = blockReferenceMatrix;
                        }
                        else
                        {
                            // Otherwise the transform is rebuilt from the stored handles, which
                            // picks up moves of any enclosing reference.
                            fillRegionInquiry.Transform = CalculateOffset(fillRegionInquiry.Boundary, fillRegionInquiry.BlockIds);
                        }

                        // Checked again after the transform update; an entry that now fails is
                        // reported and dropped instead of sent.
                        if (!HatchSelection.IsValid(fillRegionInquiry.Boundary, AutoCadDocument.Editor))
                        {
                            PlanaryFilledRegions = PlanaryFilledRegions.Where(planaryFilledRegionInquiry =>
                                    planaryFilledRegionInquiry != fillRegionInquiry
                            ).ToList();

                            markedForDeletion.Add(fillRegionInquiry.PlanaryId);
                        }
                        else
                        {
                            regenRequired = true;
                        }
                    }
                }
                // Hatches inside a modified block are handled with the same transform and validity
                // steps as boundaries.
                foreach (var filledRegionHatch in filledRegionHatches)
                {
                    var fillRegionInquiry = PlanaryFilledRegions.Where(planaryFilledRegionInquiry =>
                        planaryFilledRegionInquiry.Hatch == filledRegionHatch
                    ).FirstOrDefault();
                    if (fillRegionInquiry != null)
                    {
                        //Compound object transformation support for AE-INF blocks.
                        if (
                        blockReferenceMatrix != default(Matrix3d) &&
                        fillRegionInquiry.BlockIds.Contains(e.DBObject.Handle.Value)
                       )
                        {
                            fillRegionInquiry.Transform = blockReferenceMatrix;
                        }
                        else
                        {
                            fillRegionInquiry.Transform = CalculateOffset(filledRegionHatch, fillRegionInquiry.BlockIds);
                        }

                        if (!HatchSelection.IsValid(fillRegionInquiry.Hatch, AutoCadDocument.Editor))
                        {
                            PlanaryFilledRegions = PlanaryFilledRegions.Where(planaryFilledRegionInquiry =>
                                    planaryFilledRegionInquiry != fillRegionInquiry
                                ).ToList();

                            markedForDeletion.Add(fillRegionInquiry.PlanaryId);
                        }
                        else
                        {
                            regenRequired = true;
                        }
                    }
                }

                // An entry is only discarded here when both its curve and its hatch are detached
                // and erased.
                PlanaryFilledRegions = PlanaryFilledRegions.Where(planaryFilledRegionInquiry =>
                    !(
                    planaryFilledRegionInquiry.Boundary != null
                    && planaryFilledRegionInquiry.Boundary.Id.IsNull
                    && planaryFilledRegionInquiry.Boundary.IsErased
                    && planaryFilledRegionInquiry.Hatch != null
                    && planaryFilledRegionInquiry.Hatch.Id.IsNull
                    && planaryFilledRegionInquiry.Hatch.IsErased
                    )
                ).ToList();

                // Lines go through the same transform and validity steps as the region entries.
                foreach (var line in lines)
                {
                    var lineInquiry = PlanaryLines.Where(
                        planaryLineInquiry => planaryLineInquiry.Line == line
                        ).FirstOrDefault();
                    if (lineInquiry != null)
                    {
                        //Compound object transformation support for AE-INF blocks.
                        if (
                        blockReferenceMatrix != default(Matrix3d) &&
                        lineInquiry.BlockIds.Contains(e.DBObject.Handle.Value)
                       )
                        {
                            lineInquiry.Transform = blockReferenceMatrix;
                        }
                        else
                        {
                            lineInquiry.Transform = CalculateOffset(lineInquiry.Line, lineInquiry.BlockIds);
                        }

                        if (!LineSelection.IsValid(lineInquiry.Line, AutoCadDocument.Editor))
                        {
                            PlanaryLines = PlanaryLines.Where(planaryLineInquiry =>
                                    planaryLineInquiry.Line != lineInquiry.Line
                            ).ToList();

                            markedForDeletion.Add(lineInquiry.PlanaryId);
                        }
                        else
                        {
                            regenRequired = true;
                        }
                    }
                }

                // A line entry is kept unless its line is both detached and erased.
                PlanaryLines = PlanaryLines.Where(planaryLineInquiry =>
                    !planaryLineInquiry.Line.Id.IsNull || !planaryLineInquiry.Line.IsErased
                ).ToList();

                // A full snapshot is sent only when at least one tracked entity changed and still
                // passes the overlap check.
                if (regenRequired == true)
                {
                    // Built like Rebuild_PlanaryMyWorld's snapshot, except that only the entries
                    // touched here have fresh transforms; the others keep what they had.
                    var filledRegionList = PlanaryFilledRegions.Select(ConvertToPlanaryFilledRegion).ToList();
                    var lineList = PlanaryLines.Select(ConvertToPlanaryLine).ToList();
                    PlanaryFilledRegionUpdateRequest planaryFilledRegionUpdateRequest = new PlanaryFilledRegionUpdateRequest();
                    planaryFilledRegionUpdateRequest.FilledRegions = filledRegionList;
                    planaryFilledRegionUpdateRequest.Lines = lineList;
                    GetIndUnits(AutoCadDocument, out string unitStr, out string areaStr);
                    planaryFilledRegionUpdateRequest.LengthUnits = unitStr;
                    planaryFilledRegionUpdateRequest.AreaUnits = areaStr;
                    var Marker = GetMarker();
                    if (Marker != null)
                    {
                        planaryFilledRegionUpdateRequest.ExternalAppMarkerLocation = new PlanaryPoint() { X = Marker.Position.X, Y = Marker.Position.Y };
                    }
                    planaryService.SendFilledRegionsModified(planaryFilledRegionUpdateRequest);
                }
                // Deletions are sent after the snapshot in this handler, the reverse of the order
                // used in Editor_CommandEnded.
                if (markedForDeletion.Count > 0)
                {
                    planaryService.SendFilledRegionsDeleted(markedForDeletion);
                }

            }
            catch (System.Exception ex)
            {
                // Errors are shown and swallowed, so the database event does not pass an exception
                // back into AutoCAD.
                MessageBox.Show($"Error on sync update to server: {ex.Message}{Environment.NewLine}{ex.StackTrace}");
            }
        }

        /// <summary>
        /// Uses the entry's stored transform as it is. Callers recompute it first when enclosing
        /// block references may have moved.
        /// </summary>
        private PlanaryFilledRegion ConvertToPlanaryFilledRegion(HatchSelection inquiry)
        {
            return ConvertToPlanaryFilledRegion(inquiry.PlanaryId, inquiry.Boundary, inquiry.Hatch, inquiry.Transform, inquiry.BlockIds);
        }

        /// <summary>
        /// Goes through ToPlanaryLine, which also reassigns the entry's block handles to that same
        /// list.
        /// </summary>
        private PlanaryLine ConvertToPlanaryLine(LineSelection inquiry)
        {
            return ToPlanaryLine(inquiry, inquiry.BlockIds);
        }

        /// <summary>
        /// A hatch is rebuilt loop by loop into temporary polylines, while a boundary curve is used
        /// as it is. Each polyline or circle then becomes one polygon of X,Y points. Curved parts
        /// are sampled at a fixed real-world step.
        /// </summary>
        private PlanaryFilledRegion ConvertToPlanaryFilledRegion(string planaryId, Curve curve, Hatch hatch, Matrix3d matrix3d, List<long> blockIds)
        {
            // The UCS comes from whichever document is active, which is not necessarily
            // AutoCadDocument when several drawings are open.
            var Editor = ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            PlanaryFilledRegion planaryFilledRegion = new PlanaryFilledRegion();
            planaryFilledRegion.PlanaryId = planaryId;
            planaryFilledRegion.AutoCADBlockIds = blockIds;

            // Sampling step in meters for arcs and curved hatch edges, converted to drawing units
            // below.
            double linearInterval = 0.4;

            GetIndUnits(AutoCadDocument, out string totalOriginalLengthUnit, out string totalOriginalAreaUnit);
            // The 0.4 m sampling step is expressed in drawing units. In millimeter drawings it is
            // 400; in feet drawings it is about 1.312.
            double linearIntervalInTotalUnit = Length.From(linearInterval, LengthUnit.Meter).As(GetLinearUnitUnitNet(totalOriginalLengthUnit));
            List<Curve> curves = new List<Curve>();
            // Stays identity for a plain curve; for a hatch it becomes the hatch's plane matrix.
            Matrix3d bestMatrix = Matrix3d.Identity;
            if (hatch != null)
            {
                // Hatch loops are planar 2D data, so PlaneToWorld for the hatch normal is needed
                // to lift their points back into world coordinates before the block transform.
                bestMatrix = Matrix3d.PlaneToWorld(hatch.Normal);
                planaryFilledRegion.ElementId = hatch.Handle.Value;

                try
                {
                    // A failing Area read gives an area of 0 instead of aborting the conversion.
                    planaryFilledRegion.Area = hatch.Area;
                }
                catch (global::Autodesk.AutoCAD.Runtime.Exception)
                {
                    planaryFilledRegion.Area = 0;
                }

                List<Point2d> points = new List<Point2d>();
                for (int i = 0; i < hatch.NumberOfLoops; i++)
                {
                    // One temporary polyline per loop. It is never added to the database and is
                    // disposed at the end of this method.
                    var pl = new Polyline();
                    var hatchLoop = hatch.GetLoopAt(i);

                    // Polyline loops keep their bulges, so arcs in them are sampled later by the
                    // bulge branch of the point conversion.
                    if (hatchLoop.Polyline != null)
                    {
                        var vc = hatchLoop.Polyline;
                        for (int j = 0; j < vc.Count; j++)
                        {
                            var vertex = vc[j];
                            points.Add(vertex.Vertex);
                            pl.AddVertexAt(j, vertex.Vertex, vertex.Bulge, 1, 1);
                        }
                    }
                    else
                    {
                        // Edge loops carry no bulges. Straight edges contribute their two end
                        // points, and every other edge is sampled into points joined by straight
                        // segments.
                        var curves2d = hatchLoop.Curves;
                        int currentVertexCount = 0;
                        for (int k = 0; k < curves2d.Count; k++)
                        {
                            var curve2d = curves2d[k];

                            // Example: a 2 m curved edge in a meter drawing gives 2 / 0.4 = 5
                            // sample points; a 0.5 m edge gives 1, raised to the minimum of 3.
                            Point2d[] point2Ds = null;
                            if (curve2d is LineSegment2d)
                            {
                                var lineSegment2d = curve2d as LineSegment2d;
                                point2Ds = new[] { lineSegment2d.StartPoint, lineSegment2d.EndPoint };
                            }
                            else
                            {
                                // At least three sample points are taken per non-straight hatch
                                // edge, even when the edge is shorter than one sampling step.
                                point2Ds = curve2d.GetSamplePoints(Math.Max(3, (int)(curve2d.GetLength(0, 1) / linearIntervalInTotalUnit)));
                            }

                            // Points are appended in edge order with zero bulge, so the loop
                            // polyline is a chain of straight segments.
                            for (int l = 0; l < point2Ds.Length; l++)
                            {
                                Point2d point2d = point2Ds[l];
                                pl.AddVertexAt(currentVertexCount, point2d, 0, 1, 1);
                                points.Add(point2d);
                                currentVertexCount++;
                            }
                        }
                    }
                    curves.Add(pl);
                }
            }
            else
            {
                // A plain curve keeps its own handle and area. The block transform moves its
                // points but is not applied to the area.
                planaryFilledRegion.ElementId = curve.Handle.Value;
                planaryFilledRegion.Area = curve.Area;
                curves.Add(curve);
            }

            // The list is empty only for a hatch with no loops, which produces a region without
            // polygons.
            if (curves.Count > 0)
            {
                foreach (Curve curveItem in curves)
                {
                    var polygon = new PlanaryPolygon();
                    // Running distance along the polyline up to the current vertex; the bulge
                    // branch uses it to place its first sample.
                    double linearOffset = 0;
                    if (curveItem is Polyline)
                    {
                        var polylineVar = curveItem as Polyline;
                        for (int i = 0; i < polylineVar.NumberOfVertices; i++)
                        {
                            // The index wraps to 0 at the last vertex, so every polyline is
                            // treated as closed.
                            int nextIndex = (i + 1) % (polylineVar.NumberOfVertices);
                            // Straight segment: both ends are emitted, and the running distance
                            // grows by the segment's length along the polyline.
                            if (polylineVar.GetBulgeAt(i) == 0)
                            {
                                var point = polylineVar.GetPoint3dAt(i);
                                // The block matrix is applied first, then the plane matrix, then
                                // the current UCS. The resulting X and Y are sent as the polygon
                                // point.
                                var pointNcs = point.TransformBy(Editor.CurrentUserCoordinateSystem.PreMultiplyBy(bestMatrix * matrix3d));
                                PlanaryPoint planaryPoint = new PlanaryPoint { X = pointNcs.X, Y = pointNcs.Y };
                                // Points already in the polygon are skipped. This prevents the
                                // shared end and start of consecutive segments from being added
                                // twice, but it also drops any genuine repeat of the same point.
                                if (!polygon.Points.Contains(planaryPoint))
                                {
                                    polygon.Points.Add(planaryPoint);
                                }
                                var point2 = polylineVar.GetPoint3dAt(nextIndex);
                                var pointNcs2 = point2.TransformBy(Editor.CurrentUserCoordinateSystem.PreMultiplyBy(bestMatrix * matrix3d));
                                PlanaryPoint planaryPoint2 = new PlanaryPoint { X = pointNcs2.X, Y = pointNcs2.Y };
                                if (!polygon.Points.Contains(planaryPoint2))
                                {
                                    polygon.Points.Add(planaryPoint2);
                                }

                                // GetDistAtPoint measures along the polyline from its first
                                // vertex.
                                double distanceAtStart = polylineVar.GetDistAtPoint(point);
                                double distanceAtEnd = polylineVar.GetDistAtPoint(point2);
                                // GetDistAtPoint at the closing vertex can report the full length.
                                // It is mapped to 0 here so the wrap-around segment does not add a
                                // whole perimeter to the offset.
                                if (distanceAtStart == polylineVar.Length)
                                {
                                    distanceAtStart = 0;
                                }

                                if (distanceAtEnd == polylineVar.Length)
                                {
                                    distanceAtEnd = 0;
                                }

                                // Example: on a square with side 10, the segment from the vertex
                                // at distance 10 to the one at distance 20 adds 10.
                                linearOffset += distanceAtEnd - distanceAtStart;
                            }
                            else
                            {
                                //Split
                                double toSplitDistance = linearOffset + linearIntervalInTotalUnit;
                                // The first sample lies one step past the running distance, and
                                // further samples follow every step until the end distance found
                                // below.
                                double distanceAtEnd = 0;
                                int counter = 1;
                                // Vertices are scanned from index 1 until one lies at or past the
                                // first sample distance; that vertex's distance becomes the end of
                                // the sampling run.
                                while (distanceAtEnd < toSplitDistance && counter < polylineVar.NumberOfVertices)
                                {
                                    distanceAtEnd = polylineVar.GetDistAtPoint(polylineVar.GetPoint3dAt(counter));
                                    counter++;
                                    // A distance of 0, or reaching the last vertex, means the
                                    // wrap-around has been reached, so sampling runs to the full
                                    // length.
                                    if (distanceAtEnd == 0 || counter == polylineVar.NumberOfVertices)
                                    {
                                        distanceAtEnd = polylineVar.Length;
                                    }
                                }
                                // Samples are taken strictly before the end distance. Example: a
                                // run from 3 to 4.5 with a step of 0.4 samples at 3.4, 3.8 and
                                // 4.2.
                                while (toSplitDistance < distanceAtEnd)
                                {
                                    // GetPointAtDist runs on the curve itself, so the point is in
                                    // the curve's own coordinates until the matrices below are
                                    // applied.
                                    Point3d point = curveItem.GetPointAtDist(toSplitDistance);
                                    Point3d pointNcs = point.TransformBy(Editor.CurrentUserCoordinateSystem.PreMultiplyBy(bestMatrix * matrix3d));
                                    PlanaryPoint planaryPoint = new PlanaryPoint { X = pointNcs.X, Y = pointNcs.Y };
                                    if (!polygon.Points.Contains(planaryPoint))
                                    {
                                        polygon.Points.Add(planaryPoint);
                                    }
                                    toSplitDistance += linearIntervalInTotalUnit;
                                }
                                // The running distance jumps to the end of the run, so the next
                                // arc segment starts its samples beyond it.
                                linearOffset = distanceAtEnd;
                            }
                        }

                    }
                    else if (curveItem is Circle)
                    {
                        var circleVar = curveItem as Circle;
                        // Circles are sent as a fixed 40-sided polygon, one vertex every 9
                        // degrees.
                        var points = CalculateCircleVertices(circleVar, 40, bestMatrix * matrix3d);
                        // The circle's computed vertices replace the empty polygon list, so
                        // circles never go through the polyline sampling.
                        polygon.Points = points;
                    }

                    planaryFilledRegion.Polygons.Add(polygon);
                }
            }
            if (hatch != null)
            {
                // The polylines made from the hatch loops are not in the database.
                curves.ForEach(temporary => temporary.Dispose());
            }
            return planaryFilledRegion;
        }

        /// <summary>
        /// Produces numSegments points evenly spaced around the circle, starting at angle 0. Only X
        /// and Y are kept after the transform.
        /// </summary>
        private List<PlanaryPoint> CalculateCircleVertices(Circle inputCircle, int numSegments, Matrix3d bestMatrix)
        {
            List<PlanaryPoint> vertices = new List<PlanaryPoint>();
            //use pi in .NET.
            double angleIncrement = 2 * Math.PI / numSegments;
            // The active document's UCS is used, as in the polygon conversion.
            var Document = ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var Editor = Document.Editor;
            //calc all the points in the circle one segment at a time
            for (int i = 0; i < numSegments; i++)
            {
                // Example: with 40 segments the step is 2π/40, so vertex 10 sits at angle π/2,
                // straight above the centre.
                var angle = angleIncrement * i;
                var x = inputCircle.Center.X + inputCircle.Radius * Math.Cos(angle);
                var y = inputCircle.Center.Y + inputCircle.Radius * Math.Sin(angle);
                // The circle's normal is not read. Points are laid out along X and Y around the
                // centre, at the centre's Z.
                Point3d point = new Point3d(x, y, inputCircle.Center.Z);
                // The UCS is applied after the given matrix, in the same order as for polyline
                // points.
                var pointNcs = point.TransformBy((Editor.CurrentUserCoordinateSystem.PreMultiplyBy(bestMatrix)));
                vertices.Add(new PlanaryPoint(pointNcs.X, pointNcs.Y));

            }

            // The list always holds exactly numSegments points and does not repeat the first one
            // at the end.
            return vertices;
        }

        /// <summary>
        /// Works like PickLineForMapping for polylines, circles and hatches. Polylines or hatches
        /// with more than 500 vertices need the user to confirm. A hatch is returned through
        /// foundHatch with a null curve. Duplicates are matched on curve or hatch, tab and the
        /// exact block id sequence.
        /// </summary>
        public Curve PickCurveForMapping(string expectedPlanaryTabId, out List<long> blockIds, out Hatch foundHatch, out Matrix3d blockMatrix)
        {
            Curve selectedCurve = null;
            blockMatrix = default(Matrix3d);
            blockIds = new List<long>();
            // Handles of the current pick, kept apart from the out list so the duplicate check
            // compares this pick's containers.
            List<long> selectedBlockIds = null;
            foundHatch = null;
            // Id of a hatch copied from an xref; it is set only on that path.
            ObjectId foundHatchId = default(ObjectId);
            bool isXrefModel = false;
            var Editor = ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            var options = new PromptNestedEntityOptions(StringTable.EntityPickReplaceFilledRegionPoint());
            PromptNestedEntityResult promptNestedEntityResult = Editor.GetNestedEntity(options);
            // Same prompting loop as PickLineForMapping: each rejected pick prompts again, and a
            // cancel returns null.
            while (promptNestedEntityResult.Status == PromptStatus.OK)
            {
                var selectedObjectId = promptNestedEntityResult.ObjectId;
                selectedCurve = null;
                // Container handles are read only for local picks. Xref picks keep empty lists,
                // since their copies get the identity matrix.
                isXrefModel = selectedObjectId.Database != AutoCadDocument.Database;
                selectedBlockIds = new List<long>();
                if (!isXrefModel)
                {
                    var containers = promptNestedEntityResult.GetContainers();
                    using (var tr = selectedObjectId.Database.TransactionManager.StartTransaction())
                    {
                        foreach (var container in containers)
                        {
                            BlockReference bl = tr.GetObject(container, OpenMode.ForRead) as BlockReference;
                            selectedBlockIds.Add(bl.Handle.Value);
                        }

                        tr.Commit();
                    }
                    // The out list takes this pick's container handles.
                    blockIds = selectedBlockIds;
                }
                using (var tr = selectedObjectId.Database.TransactionManager.StartTransaction())
                {
                    // Only polylines and circles are accepted as curves. Other curve types fall
                    // through to the hatch test, fail it and prompt again.
                    var curve = tr.GetObject(selectedObjectId, OpenMode.ForRead) as Curve;
                    if (curve != null && (curve is Polyline || curve is Circle))
                    {
                        // The vertex limit is checked before accepting the polyline, because large
                        // boundaries are only accepted after the user agrees.
                        if (curve is Polyline && (curve as Polyline).NumberOfVertices > AutoCADHatchPolylineMaxVertices)
                        {
                            // A yes/no question. No prompts again, and Yes accepts the oversized
                            // polyline.
                            DialogResult dialogResultPolyline = ShowDialog();
                            if (dialogResultPolyline == DialogResult.No)
                            {
                                promptNestedEntityResult = Editor.GetNestedEntity(options);
                                continue;
                            }
                            selectedCurve = curve;
                        }
                        else
                        {
                            selectedCurve = curve;
                        }
                    }
                    else
                    {
                        // Anything that is not an accepted curve is tried as a hatch.
                        foundHatch = tr.GetObject(selectedObjectId, OpenMode.ForRead) as Hatch;

                        if (foundHatch == null)
                        {
                            Editor.WriteMessage(StringTable.EntityPickReplaceFilledRegionPointWrongAgain());
                            promptNestedEntityResult = Editor.GetNestedEntity(options);
                            continue;
                        }

                        // Only polyline-loop vertices count toward the limit.
                        var numberOfLoop = GetHatchPolylineCount(foundHatch);
                        if (numberOfLoop > AutoCADHatchPolylineMaxVertices)
                        {
                            DialogResult dialogResultHatch = ShowDialog();
                            if (dialogResultHatch == DialogResult.No)
                            {
                                // Cleared so that a cancel at the next prompt does not return the
                                // declined hatch.
                                foundHatch = null;
                                promptNestedEntityResult = Editor.GetNestedEntity(options);
                                continue;
                            }
                        }
                    }
                    // Only accepted picks commit; each continue above leaves the using block and
                    // disposes the transaction uncommitted.
                    tr.Commit();
                }
                // Hatches skip the overlap check; only curves go through HatchSelection.IsValid.
                if (selectedCurve != null && !HatchSelection.IsValid(selectedCurve, AutoCadDocument.Editor))
                {
                    promptNestedEntityResult = Editor.GetNestedEntity(options);
                    continue;
                }
                Hatch selectedHatch = foundHatch;
                // A duplicate must match the same object, the same tab and the exact container
                // sequence, so a curve reached through a different block reference can be linked
                // again.
                var existingFilledRegion = PlanaryFilledRegions.Where(planaryFilledRegionInquiry =>
                    (selectedCurve != null
                    && selectedCurve == planaryFilledRegionInquiry.Boundary
                    && expectedPlanaryTabId == planaryFilledRegionInquiry.PlanaryTabId
                    && selectedBlockIds.SequenceEqual(planaryFilledRegionInquiry.BlockIds))
                    || (selectedHatch != null
                    && selectedHatch == planaryFilledRegionInquiry.Hatch
                    && expectedPlanaryTabId == planaryFilledRegionInquiry.PlanaryTabId
                    && selectedBlockIds.SequenceEqual(planaryFilledRegionInquiry.BlockIds))
                ).FirstOrDefault();
                if (existingFilledRegion != null)
                {
                    // Cleared so that a cancel at the next prompt does not return the refused
                    // hatch.
                    foundHatch = null;
                    Editor.WriteMessage(StringTable.EntityPickReplaceFilledRegionPointWrongAnother());
                    promptNestedEntityResult = Editor.GetNestedEntity(options);
                    continue;
                }

                // Xref picks are copied into this drawing's model space, so the entry tracks an
                // object the drawing owns.
                if (isXrefModel)
                {
                    using (AutoCadDocument.LockDocument())
                    {
                        ObjectId newObjectId;
                        ObjectIdCollection objectIdCollection = new ObjectIdCollection();
                        // The transaction is committed and disposed in finally, so the early
                        // returns below still end it.
                        var tr = AutoCadDocument.Database.TransactionManager.StartTransaction();
                        try
                        {
                            BlockTable blockTable = tr.GetObject(AutoCadDocument.Database.BlockTableId, OpenMode.ForWrite) as BlockTable;
                            if (blockTable == null)
                            {
                                MessageBox.Show(StringTable.Bug001());
                                foundHatch = null;
                                return null;
                            }

                            BlockTableRecord modelSpace = tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
                            if (modelSpace == null)
                            {
                                MessageBox.Show(StringTable.Bug002());
                                foundHatch = null;
                                return null;
                            }
                            if (selectedCurve != null)
                            {
                                if (selectedCurve is Polyline)
                                {
                                    var polyline = selectedCurve as Polyline;
                                    // Xref polylines are copied as straight closed segments only.
                                    // Bulges and widths are set to 0.
                                    using (Polyline replacePolyline = new Polyline())
                                    {
                                        for (int i = 0; i < polyline.NumberOfVertices; i++)
                                        {
                                            var point = polyline.GetPoint3dAt(i);
                                            //transform from xref to local database.
                                            var pointNcs = point.TransformBy(AutoCadDocument.Editor.CurrentUserCoordinateSystem.PreMultiplyBy(promptNestedEntityResult.Transform));
                                            // Each vertex goes through the nested transform and
                                            // the UCS before its X and Y are kept; the copy's
                                            // vertices drop Z.
                                            replacePolyline.AddVertexAt(i, new Point2d(pointNcs.X, pointNcs.Y), 0, 0, 0);
                                        }

                                        replacePolyline.Closed = true;
                                        newObjectId = modelSpace.AppendEntity(replacePolyline);
                                        tr.AddNewlyCreatedDBObject(replacePolyline, true);
                                        // Collected so the resident copy can be reopened after the
                                        // commit.
                                        objectIdCollection.Add(newObjectId);
                                    }
                                }
                                else
                                {
                                    // GetTransformedCopy returns a new circle and leaves the xref
                                    // circle unchanged.
                                    var circle = selectedCurve as Circle;
                                    // Xref circles are copied under the nested transform, like
                                    // the polyline points above.
                                    using (Circle replaceCircle = circle.GetTransformedCopy(AutoCadDocument.Editor.CurrentUserCoordinateSystem.PreMultiplyBy(promptNestedEntityResult.Transform)) as Circle)
                                    {
                                        newObjectId = modelSpace.AppendEntity(replaceCircle);
                                        tr.AddNewlyCreatedDBObject(replaceCircle, true);
                                        objectIdCollection.Add(newObjectId);
                                    }
                                }
                            }
                            else
                            {
                                if (foundHatch != null)
                                {
                                    // The hatch is copied the same way as the circle, under the
                                    // nested transform and the UCS.
                                    var hatchVar = foundHatch.GetTransformedCopy(AutoCadDocument.Editor.CurrentUserCoordinateSystem.PreMultiplyBy(promptNestedEntityResult.Transform)) as Hatch;
                                    foundHatchId = modelSpace.AppendEntity(hatchVar);
                                    tr.AddNewlyCreatedDBObject(hatchVar, true);
                                    // Associativity is set after the hatch is added to the
                                    // database, because the hatch must be database resident by
                                    // then.
                                    hatchVar.Associative = true;
                                    //new object should already be evaluated by applying displacement transform, calling evaluate here doesn't hurt.
                                    hatchVar.EvaluateHatch(true);
                                }
                            }
                        }
                        finally
                        {
                            tr.Commit();
                            tr.Dispose();
                        }

                        //Reload the copied objects from the current database.
                        using (var tr2 = AutoCadDocument.Database.TransactionManager.StartTransaction())
                        {
                            // The collection holds at most one curve id, so after the loop
                            // selectedCurve is that copy.
                            foreach (ObjectId objId in objectIdCollection)
                            {
                                selectedCurve = tr2.GetObject(objId, OpenMode.ForRead) as Curve;
                            }
                            // The hatch copy is reopened through its own id, because it was not
                            // added to the collection.
                            if (foundHatchId != default(ObjectId))
                            {
                                foundHatch = tr2.GetObject(foundHatchId, OpenMode.ForRead) as Hatch;
                            }
                            tr2.Commit();
                        }
                    }
                    // The copies already include the nested transform, so the identity matrix
                    // stands in for the block transform.
                    blockMatrix = Matrix3d.Identity;
                }
                else
                {
                    blockMatrix = promptNestedEntityResult.Transform;

                }
                // For a hatch pick this is null; callers read the hatch from foundHatch.
                return selectedCurve;
            }

            return null;

        }

        /// <summary>
        /// Only polyline loops are counted, so hatches bounded by edge loops count as zero vertices
        /// against the limit.
        /// </summary>
        private int GetHatchPolylineCount(Hatch hatch)
        {
            // Example: a hatch with polyline loops of 300 and 250 vertices counts 550, which is
            // over the limit of 500.
            int numberOfLoop = 0;
            for (int i = 0; i < hatch.NumberOfLoops; i++)
            {
                var hatchLoop = hatch.GetLoopAt(i);
                if (hatchLoop.Polyline != null)
                {
                    numberOfLoop += hatchLoop.Polyline.Count;
                }
            }
            return numberOfLoop;
        }

        /// <summary>
        /// Yes/no confirmation for oversized boundaries; PickCurveForMapping treats only No as a
        /// refusal.
        /// </summary>
        public DialogResult ShowDialog()
        {
            return MessageBox.Show(

                StringTable.PolylinWithSoManyVertices() + Environment.NewLine
                    + StringTable.PolylinWithSoManyVertices2() + Environment.NewLine
                    + StringTable.PolylinWithSoManyVertices3(), StringTable.GenericQustion(),
                 MessageBoxButtons.YesNo);
        }

        /// <summary>
        /// Returns false and does nothing when the file does not exist; otherwise the path is made
        /// absolute and passed to the command and argument format from StringTable.
        /// </summary>
        public bool LaunchUrlInBrowser(string documentPath)
        {
            bool result = false;
            if (File.Exists(documentPath))
            {
                // A relative path is resolved against the process's current directory.
                documentPath = Path.GetFullPath(documentPath);
                Process.Start(StringTable.FileExplorerExecutionCommand(), String.Format(StringTable.FileExplorerArgument(), documentPath));
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Maps the drawing INSUNITS value to UnitsNet units. Unsupported or undefined units fall
        /// back to meters.
        /// </summary>
        private void GetIndUnits(Document document, out LengthUnit unitStr, out AreaUnit areaStr)
        {
            #region "Planar Units"
            // The enum overload feeds UnitsNet conversions, while the string overload below feeds
            // the service and the length-unit lookup.
            switch (document.Database.Insunits)
            {
                case UnitsValue.Undefined:
                    unitStr = LengthUnit.Meter;
                    areaStr = AreaUnit.SquareMeter;
                    break;
                case UnitsValue.Inches:
                    unitStr = LengthUnit.Inch;
                    areaStr = AreaUnit.SquareInch;
                    break;
                case UnitsValue.Feet:
                    unitStr = LengthUnit.Foot;
                    areaStr = AreaUnit.SquareFoot;
                    break;
                case UnitsValue.Miles:
                    unitStr = LengthUnit.Mile;
                    areaStr = AreaUnit.SquareMile;
                    break;
                case UnitsValue.Millimeters:
                    unitStr = LengthUnit.Millimeter;
                    areaStr = AreaUnit.SquareMillimeter;
                    break;
                case UnitsValue.Centimeters:
                    unitStr = LengthUnit.Centimeter;
                    areaStr = AreaUnit.SquareCentimeter;
                    break;
                case UnitsValue.Meters:
                    unitStr = LengthUnit.Meter;
                    areaStr = AreaUnit.SquareMeter;
                    break;
                case UnitsValue.Kilometers:
                    unitStr = LengthUnit.Kilometer;
                    areaStr = AreaUnit.SquareKilometer;
                    break;
                case UnitsValue.Yards:
                    unitStr = LengthUnit.Yard;
                    areaStr = AreaUnit.SquareYard;
                    break;
                case UnitsValue.MicroInches:
                case UnitsValue.Mils:
                case UnitsValue.Angstroms:
                case UnitsValue.Nanometers:
                case UnitsValue.Microns:
                case UnitsValue.Decimeters:
                case UnitsValue.Dekameters:
                case UnitsValue.Hectometers:
                case UnitsValue.Gigameters:
                case UnitsValue.Astronomical:
                case UnitsValue.LightYears:
                case UnitsValue.Parsecs:
                case UnitsValue.USSurveyFeet:
                case UnitsValue.USSurveyInch:
                case UnitsValue.USSurveyYard:
                case UnitsValue.USSurveyMile:
                    // Unsupported units print a command-line warning and then behave as meters, so
                    // drawing values are treated as if they were meters.
                    document.Editor.WriteMessage("\nUnhandled units type");
                    unitStr = LengthUnit.Meter;
                    areaStr = AreaUnit.SquareMeter;
                    break;

                // Any other value falls back to meters without a warning.
                default:
                    unitStr = LengthUnit.Meter;
                    areaStr = AreaUnit.SquareMeter;
                    break;
            }
            #endregion
        }
        /// <summary>
        /// This is the string version of the unit mapping. It differs from the enum version in that
        /// yards also fall back to meters.
        /// </summary>
        private void GetIndUnits(Document document, out string unitStr, out string areaStr)
        {
            #region "Planar Units"
            // Returns StringTable unit names. GetLinearUnitUnitNet maps the length name back to a
            // LengthUnit.
            switch (document.Database.Insunits)
            {
                case UnitsValue.Undefined:
                    unitStr = StringTable.LengthUnitMeter();
                    areaStr = StringTable.AreaUnitMeter();
                    break;
                case UnitsValue.Inches:
                    unitStr = StringTable.LengthUnitInch();
                    areaStr = StringTable.AreaUnitInch();
                    break;
                case UnitsValue.Feet:
                    unitStr = StringTable.LengthUnitFeet();
                    areaStr = StringTable.AreaUnitFeet();
                    break;
                case UnitsValue.Miles:
                    unitStr = StringTable.LengthUnitMile();
                    areaStr = StringTable.AreaUnitMile();
                    break;
                case UnitsValue.Millimeters:
                    unitStr = StringTable.LengthUnitMillimeter();
                    areaStr = StringTable.AreaUnitMillimeter();
                    break;
                case UnitsValue.Centimeters:
                    unitStr = StringTable.LengthUnitCentimeter();
                    areaStr = StringTable.AreaUnitCentimeter();
                    break;
                case UnitsValue.Meters:
                    unitStr = StringTable.LengthUnitMeter();
                    areaStr = StringTable.AreaUnitMeter();
                    break;
                case UnitsValue.Kilometers:
                    unitStr = StringTable.LengthUnitKilometer();
                    areaStr = StringTable.AreaUnitKilometer();
                    break;
                case UnitsValue.MicroInches:
                case UnitsValue.Mils:
                case UnitsValue.Yards:
                case UnitsValue.Angstroms:
                case UnitsValue.Nanometers:
                case UnitsValue.Microns:
                case UnitsValue.Decimeters:
                case UnitsValue.Dekameters:
                case UnitsValue.Hectometers:
                case UnitsValue.Gigameters:
                case UnitsValue.Astronomical:
                case UnitsValue.LightYears:
                case UnitsValue.Parsecs:
                case UnitsValue.USSurveyFeet:
                case UnitsValue.USSurveyInch:
                case UnitsValue.USSurveyYard:
                case UnitsValue.USSurveyMile:
                    document.Editor.WriteMessage(StringTable.WarningUnit());
                    unitStr = StringTable.LengthUnitMeter();
                    areaStr = StringTable.AreaUnitMeter();
                    break;

                // Unknown values fall back to meters without the warning.
                default:
                    unitStr = StringTable.LengthUnitMeter();
                    areaStr = StringTable.AreaUnitMeter();
                    break;
            }
            #endregion
        }
        /// <summary>
        /// Only the string units from GetIndUnits are accepted. Any other value shows an error and
        /// returns Undefined, which callers must check.
        /// </summary>
        private LengthUnit GetLinearUnitUnitNet(string linearUnit)
        {
            // Every length name the string GetIndUnits overload can produce has a branch here, so
            // values from that overload always map.
            if (linearUnit == StringTable.LengthUnitFeet())
                return LengthUnit.Foot;
            if (linearUnit == StringTable.LengthUnitMeter())
                return LengthUnit.Meter;
            if (linearUnit == StringTable.LengthUnitMillimeter())
                return LengthUnit.Millimeter;
            if (linearUnit == StringTable.LengthUnitInch())
                return LengthUnit.Inch;
            if (linearUnit == StringTable.LengthUnitKilometer())
                return LengthUnit.Kilometer;
            if (linearUnit == StringTable.LengthUnitCentimeter())
                return LengthUnit.Centimeter;
            if (linearUnit == StringTable.LengthUnitMile())
                return LengthUnit.Mile;

            MessageBox.Show(StringTable.Error007());
            return default(LengthUnit);
        }
        /// <summary>
        /// Returns the first model-space block reference named as the marker, or null.
        /// </summary>
        private BlockReference GetMarker()
        {

            // An open-close transaction opens and closes objects directly instead of holding them
            // in a transaction.
            using (var tr = AutoCadDocument.Database.TransactionManager.StartOpenCloseTransaction())
            {
                try
                {
                    // Only model space is searched; a marker inside another block or in a paper
                    // space layout is not found.
                    using (BlockTable blockTable = tr.GetObject(AutoCadDocument.Database.BlockTableId, OpenMode.ForRead) as BlockTable)
                    {
                        ObjectId model = blockTable[BlockTableRecord.ModelSpace];
                        using (BlockTableRecord modelSpace = tr.GetObject(model, OpenMode.ForRead) as BlockTableRecord)
                        {
                            // The object class is compared first, so only block references get
                            // opened.
                            RXClass insClass = RXObject.GetClass(typeof(BlockReference));
                            foreach (ObjectId i in modelSpace)
                            {
                                // The class check is exact equality, so references whose class
                                // only derives from BlockReference are also skipped.
                                if (i.ObjectClass != insClass)
                                    continue;
                                try
                                {
                                    BlockReference br = tr.GetObject(i, OpenMode.ForRead) as BlockReference;
                                    // Name is the referenced definition's name; when several
                                    // markers exist, the first in model space order wins.
                                    if (br.Name == PlanaryMarkBlockName)
                                    {
                                        return br;
                                    }
                                }
                                catch (global::Autodesk.AutoCAD.Runtime.Exception)
                                {
                                    // A read failure on any single reference stops the search and
                                    // returns null instead of trying the rest.
                                    return null;
                                }
                            }
                        }
                    }
                }
                catch (global::Autodesk.AutoCAD.Runtime.Exception)
                {
                    return null;
                }
                finally
                {
                    // The commit runs on every exit path, including the returns inside the try.
                    tr.Commit();
                }
            }
            return null;

        }

        /// <summary>
        /// Store object ids when deep clone happened.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Database_BeginDeepCloneTranslation(object sender, IdMappingEventArgs e)
        {
            // Later clones overwrite earlier entries for the same key. The map is only cleared
            // after PURGE, AE or DBCONNECTMANAGER commands, or when the service connects.
            foreach (IdPair idPair in e.IdMapping)
            {
                // Example: copying A to B records A→B; copying B to C later adds B→C, and
                // FindObjectId can then follow the chain from either end.
                XDatabaseElementIdMap[idPair.Key] = idPair.Value;
            }
        }

        /// <summary>
        /// Calculate transformation results from root to leave.
        /// </summary>
        /// <param name="entity">Entity inside a block.</param>
        /// <param name="blockIds">Order from leave to root</param>
        /// <returns></returns>
        private Matrix3d CalculateOffset(Entity entity, List<long> blockIds)
        {
            // An empty handle list, as for an entity directly in model space or an xref copy,
            // gives the identity matrix.
            if (blockIds.Count == 0)
                return Matrix3d.Identity;
            Matrix3d total = Matrix3d.Identity;
            //From root to leave.
            using (var tr = AutoCadDocument.Database.TransactionManager.StartOpenCloseTransaction())
            {
                // Handles are walked from last to first. Example: for handles [inner, outer] the
                // result is outer.BlockTransform × inner.BlockTransform.
                for (int i = blockIds.Count - 1; i >= 0; i--)
                {
                    ObjectId blockRef;
                    // Handles that do not resolve in this database are skipped, so the product
                    // covers only the references that do resolve.
                    if (AutoCadDocument.Database.TryGetObjectId(new Handle(blockIds[i]), out blockRef))
                    {
                        var br = tr.GetObject(blockRef, OpenMode.ForRead) as BlockReference;
                        // Each block transform is multiplied on the right, so the inner block
                        // being added is applied before the outer blocks already in the matrix.
                        total = total * br.BlockTransform;
                    }
                }
                tr.Commit();
            }
            return total;
        }
        /// <summary>
        /// Extract filled region / line from a block.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="blockReferencePolylines"></param>
        /// <param name="blockReferenceHatches"></param>
        /// <param name="blockReferenceLines"></param>
        public void CollectEntities(ObjectId id, List<Polyline> blockReferencePolylines, List<Hatch> blockReferenceHatches, List<Line> blockReferenceLines)
        {
            var database = AutoCadDocument.Database;
            List<DBObject> dBObjects = new List<DBObject>();
            // Read errors are swallowed, and whatever was gathered before the error is kept.
            using (var tr = database.TransactionManager.StartOpenCloseTransaction())
            {
                try
                {
                    CollectBlockContents(id, tr, dBObjects);
                }
                catch (global::Autodesk.AutoCAD.Runtime.Exception)
                {
                }
                finally
                {
                    tr.Commit();
                }
            }
            // The results are appended to the caller's lists; the lists are not cleared first.
            foreach (var element in dBObjects)
            {
                if (element is Polyline)
                {
                    blockReferencePolylines.Add(element as Polyline);
                }

                if (element is Hatch)
                {
                    blockReferenceHatches.Add(element as Hatch);
                }

                if (element is Line)
                {
                    blockReferenceLines.Add(element as Line);
                }
            }
        }
        /// <summary>
        /// Populate all stuff in a block into a list.
        /// </summary>
        /// <param name="objectId"></param>
        /// <param name="tr"></param>
        /// <param name="outputDbObjects"></param>
        /// <returns></returns>
        public List<DBObject> CollectBlockContents(ObjectId objectId, Transaction tr, List<DBObject> outputDbObjects)
        {
            // as BlockTableRecord yields null for any other object, and the list then comes back
            // unchanged.
            BlockTableRecord blockTableRecord = tr.GetObject(objectId, OpenMode.ForRead) as BlockTableRecord;

            if (blockTableRecord == null)
            {
                return outputDbObjects;
            }
            foreach (var childObjectId in blockTableRecord)
            {
                DBObject dBObject = tr.GetObject(childObjectId, OpenMode.ForRead);
                // Nested references are followed into their definitions, so the result is one flat
                // list. A definition reached through several references adds its entities once per
                // reference.
                if (dBObject is BlockReference)
                {
                    CollectBlockContents(((BlockReference)dBObject).BlockTableRecord, tr, outputDbObjects);
                }
                else
                {
                    // Only polylines, hatches and lines are kept; circles inside blocks are not
                    // collected.
                    if (dBObject is Polyline || dBObject is Hatch || dBObject is Line)
                        outputDbObjects.Add(dBObject);
                }


            }
            return outputDbObjects;
        }

        /// <summary>
        /// Handler for the document's BeginDocumentClose event. Closing the drawing clears tracking
        /// and tells the service the session ended.
        /// </summary>
        private void InitPlanaryMyWorld(object sender, EventArgs e)
        {
            this.InitPlanaryMyWorld(true);
        }

        /// <summary>
        /// Clears tracking and detaches all document and database handlers. The service is disposed
        /// on a background thread under the lock, so the exit notification cannot block the AutoCAD
        /// UI thread.
        /// </summary>
        private void InitPlanaryMyWorld(bool notifyExitToServer)
        {
            // Tracking is cleared on the calling thread; the service teardown follows later on a
            // separate thread.
            this.PlanaryFilledRegions.Clear();
            this.PlanaryLines.Clear();
            // Removing a handler with -= does nothing when it was not attached, so this teardown
            // can run more than once.
            this.AutoCadDocument.CommandEnded -= this.Editor_CommandEnded;
            this.AutoCadDocument.BeginDocumentClose -= this.InitPlanaryMyWorld;
            this.AutoCadDocument.Database.ObjectModified -= this.CurrentDatabase_ObjectModified;
            this.AutoCadDocument.Database.ObjectErased -= this.CurrentDatabase_ObjectErased;
            this.AutoCadDocument.Database.BeginDeepCloneTranslation -= this.Database_BeginDeepCloneTranslation;
            AssemblyResolver.Unregister();
            // The thread is not joined, so this method returns before the service has shut down.
            Thread thread = new Thread(delegate ()
            {
                lock (this.PlanaryThreadLock)
                {
                    // The service field is nulled under the lock, and OnLicenseValidated checks it
                    // under the same lock.
                    if (planaryService != null)
                    {
                        if (notifyExitToServer)
                        {
                            planaryService.SendClosePlanary();
                        }
                        planaryService.Shutdown();
                        planaryService = null;
                    }
                }
            });
            thread.Start();
        }
        /// <summary>
        /// Resolves a handle to a curve or hatch in this drawing. It returns null for unknown
        /// handles, erased objects or other types.
        /// </summary>
        private Entity ExtractBlockEntity(long elementId)
        {
            // The object is located in this drawing's database only; handles from other databases
            // do not resolve.
            using (AutoCadDocument.LockDocument())
            {
                using (var tr = AutoCadDocument.Database.TransactionManager.StartTransaction())
                {
                    try
                    {
                        ObjectId objId;
                        if (AutoCadDocument.Database.TryGetObjectId(new Handle(elementId), out objId))
                        {

                            try
                            {
                                // Any curve type is returned, including lines and arcs; the caller
                                // decides what to make of it.
                                var curve = tr.GetObject(objId, OpenMode.ForRead) as Curve;
                                if (curve != null) return curve;
                                var hatch = tr.GetObject(objId, OpenMode.ForRead) as Hatch;
                                if (hatch == null) return null;

                                return hatch;
                            }
                            catch (global::Autodesk.AutoCAD.Runtime.Exception e)
                            {
                                // An erased object is recognized by its message text. Other
                                // AutoCAD errors are also swallowed and end in the null return
                                // below.
                                if (e.Message == "This object is erased, the operation is not permitted.")
                                {
                                    return null;
                                }
                            }
                        }
                    }
                    finally
                    {
                        tr.Commit();
                    }
                }
            }
            return null;
        }
        #endregion

        #region Planary Service Handlers

        /// <summary>
        /// Runs on the UI thread and under the lock. Each pick action either re-links a known
        /// handle or prompts the user to pick. One response collecting every picked component is
        /// then sent.
        /// </summary>
        private void OnAddComponentRequest(PlanaryAddComponentRequest request)
        {
            // Invoke runs the delegate on the UI thread and blocks the calling service thread
            // until it finishes.
            MethodInvoker invoker = delegate
            {
                lock (PlanaryThreadLock)
                {
                    PlanaryAddComponentResponse response = new PlanaryAddComponentResponse();
                    // Units are read once and used for the whole response.
                    GetIndUnits(AutoCadDocument, out string lengthUnits, out string areaUnits);
                    response.AreaUnits = areaUnits;
                    response.LengthUnits = lengthUnits;
                    // Actions are handled in order. A cancel on one pick leaves that component
                    // without geometry and moves on to the next.
                    foreach (PickComponentAction pickAction in request.PickActions)
                    {
                        PlanaryFilledRegion filledRegion = null;
                        PlanaryLine line = null;
                        HatchSelection filledRegionInquiry = null;
                        LineSelection lineInquiry = null;
                        List<long> blockIds = new List<long>();
                        Hatch hatch = null;
                        Matrix3d blockMatrix = Matrix3d.Identity;
                        // An element id means the component was linked before, so it is relinked
                        // through its handle without prompting.
                        if (pickAction.ElementId.HasValue)
                        {
                            long? elementId = null;
                            Entity entity = null;
                            // All four component types go through the same handle lookup; the
                            // entity's type decides between a region entry and a line entry.
                            switch (pickAction.Type)
                            {
                                case PickComponentType.Site:
                                case PickComponentType.BuildingPart:
                                case PickComponentType.Land:
                                case PickComponentType.AngularPlane:
                                    entity = ExtractBlockEntity(pickAction.ElementId.Value);
                                    break;
                            }
                            if (entity != null)
                            {
                                // The service's handle list is stored on the entry as it arrives.
                                blockIds = pickAction.BlockIds;
                                if (pickAction.BlockIds.Count > 0)
                                {
                                    // The transform is rebuilt from the current block references
                                    // instead of being taken from the service.
                                    blockMatrix = CalculateOffset(entity, pickAction.BlockIds);
                                }
                                elementId = pickAction.ElementId.Value;
                                if (entity is Hatch)
                                {
                                    hatch = entity as Hatch;
                                }
                                // A curve that is not a circle, polyline or line resolves, but
                                // creates no entry and no geometry.
                                if (entity is Circle || entity is Polyline || hatch != null)
                                {
                                    // For a hatch, entity as Curve is null, so the entry holds
                                    // only the hatch.
                                    filledRegionInquiry = new HatchSelection(pickAction.PlanaryTabId, pickAction.PlanaryComponentId, blockIds, hatch, entity as Curve, blockMatrix);
                                    PlanaryFilledRegions.Add(filledRegionInquiry);
                                }
                                if (entity is Line)
                                {
                                    lineInquiry = new LineSelection(pickAction.PlanaryTabId, pickAction.PlanaryComponentId, blockIds, entity as Line, blockMatrix);
                                    PlanaryLines.Add(lineInquiry);
                                }
                                if (entity is Circle || entity is Polyline || hatch != null)
                                {
                                    filledRegion = ConvertToPlanaryFilledRegion(pickAction.PlanaryComponentId, entity as Curve, hatch, blockMatrix, blockIds);
                                }
                                else if (entity is Line)
                                {
                                    line = ToPlanaryLine(lineInquiry, blockIds);
                                }
                            }
                            // A component is reported even when its handle did not resolve. In
                            // that case the element id is null.
                            PlanaryPickedComponent pickedComponent = new PlanaryPickedComponent(pickAction.PlanaryComponentId, elementId, null);
                            pickedComponent.FilledRegion = filledRegion;
                            pickedComponent.Line = line;
                            response.PickedComponents.Add(pickedComponent);
                        }
                        else
                        {
                            // With no element id the user picks interactively, and AutoCAD is
                            // raised first so the prompt is visible.
                            BringAutoCadToFront();
                            Curve curve = null;
                            switch (pickAction.Type)
                            {
                                case PickComponentType.Site:
                                case PickComponentType.BuildingPart:
                                case PickComponentType.Land:
                                    // Region types accept a polyline, circle or hatch;
                                    // AngularPlane accepts only a line.
                                    curve = PickCurveForMapping(pickAction.PlanaryTabId, out blockIds, out hatch, out blockMatrix);
                                    if (curve != null || hatch != null)
                                    {
                                        filledRegionInquiry = new HatchSelection(pickAction.PlanaryTabId, pickAction.PlanaryComponentId, blockIds, hatch, curve, blockMatrix);
                                        PlanaryFilledRegions.Add(filledRegionInquiry);
                                    }
                                    break;
                                case PickComponentType.AngularPlane:
                                    curve = PickLineForMapping(pickAction.PlanaryTabId, out blockIds, out blockMatrix);
                                    if (curve != null)
                                    {
                                        lineInquiry = new LineSelection(pickAction.PlanaryTabId, pickAction.PlanaryComponentId, blockIds, curve as Line, blockMatrix);
                                        PlanaryLines.Add(lineInquiry);
                                    }
                                    break;
                            }
                            // Conversion uses the block matrix returned by the pick, which is the
                            // identity for xref copies.
                            if (hatch != null)
                            {
                                filledRegion = ConvertToPlanaryFilledRegion(pickAction.PlanaryComponentId, curve, hatch, blockMatrix, blockIds);
                            }
                            else if (curve != null)
                            {
                                if (curve is Polyline || curve is Circle)
                                {
                                    filledRegion = ConvertToPlanaryFilledRegion(pickAction.PlanaryComponentId, curve, hatch, blockMatrix, blockIds);
                                }
                                else if (curve is Line)
                                {
                                    line = ToPlanaryLine(lineInquiry, blockIds);
                                }
                            }
                            // The element id is the handle of the resident object, which is the
                            // copy when the pick came from an xref.
                            long? elementId = null;
                            if (curve != null)
                            {
                                elementId = curve.Id.Handle.Value;
                            }
                            else if (hatch != null)
                            {
                                elementId = hatch.Id.Handle.Value;
                            }
                            PlanaryPickedComponent pickedComponent = new PlanaryPickedComponent(pickAction.PlanaryComponentId, elementId, null);
                            pickedComponent.FilledRegion = filledRegion;
                            pickedComponent.Line = line;
                            response.PickedComponents.Add(pickedComponent);
                        }
                    }
                    // One response covers every action, including cancelled ones.
                    planaryService.SendComponentsPicked(response);
                }
            };
            uiControl.Invoke(invoker);
        }

        /// <summary>
        /// Handles arrive as int values, so only handles that fit in 32 bits can be selected.
        /// </summary>
        private void OnSelectElementsRequest(List<int> elementHandles)
        {
            MethodInvoker invoker = delegate
            {
                lock (PlanaryThreadLock)
                {
                    try
                    {
                        // The handles come from the service. If one does not resolve, the
                        // selection is cleared instead of left partially set.
                        ObjectId[] objectIds = new ObjectId[elementHandles.Count];
                        for (int i = 0; i < elementHandles.Count; i++)
                        {
                            Handle handle = new Handle(elementHandles[i]);
                            // false asks AutoCAD not to create an id for an unknown handle; the
                            // resulting failure is handled below.
                            objectIds[i] = AutoCadDocument.Database.GetObjectId(false, handle, 0);
                        }
                        SelectionSet selectionSet = SelectionSet.FromObjectIds(objectIds);
                        // The implied selection replaces whatever was selected before.
                        AutoCadDocument.Editor.SetImpliedSelection(selectionSet);
                    }
                    catch (global::Autodesk.AutoCAD.Runtime.Exception)
                    {
                        AutoCadDocument.Editor.SetImpliedSelection(new ObjectId[0]);
                    }
                    // The screen is refreshed in both outcomes, so the change shows at once.
                    ApplicationServices.Core.Application.UpdateScreen();
                }
            };
            uiControl.Invoke(invoker);
        }

        private void OnServiceConnected(EndUserInformation endUserInformation)
        {
            MethodInvoker invoker = delegate
            {
                lock (PlanaryThreadLock)
                {
                    // A new connection starts from empty tracking and an empty clone map. The
                    // service then resends its components.
                    pendingStartup = false;
                    PlanaryFilledRegions.Clear();
                    PlanaryLines.Clear();
                    XDatabaseElementIdMap.Clear();
                    // The plugin assembly's version is reported as major, minor and build in
                    // StringTable's format.
                    Version version = Assembly.GetAssembly(typeof(PlanaryMyWorld)).GetName().Version;
                    GetIndUnits(AutoCadDocument, out string lengthUnits, out string areaUnits);
                    // The configuration carries the last known license state and the marker's
                    // length unit name.
                    SetExternalAppConfiguration configuration = new SetExternalAppConfiguration()
                    {
                        ExternalAppType = ExternalAppType.AutoCAD,
                        PlanaryVersion = string.Format(StringTable.PlanaryVersionFormat(), version.Major, version.Minor, version.Build),
                        SubscriptionId = endUserInformation.SubscriptionId,
                        ComputerName = endUserInformation.DisplayName,
                        LicenseKeyInvalid = licenseKeyInvalid,
                        ExternalAppMarkerLengthUnits = lengthUnits
                    };
                    var Marker = GetMarker();
                    if (Marker != null)
                    {
                        configuration.ExternalAppMarkerLocation = new PlanaryPoint() { X = Marker.Position.X, Y = Marker.Position.Y };
                    }
                    planaryService.SendExternalAppConfiguration(configuration);
                }
            };
            uiControl.Invoke(invoker);
        }

        private void OnGenerateExcelRequest(GenerateExcelRequest request)
        {
            MethodInvoker invoker = delegate
            {
                lock (PlanaryThreadLock)
                {
                    BringAutoCadToFront();
                    if (request != null)
                    {
                        // This dialog comes from Microsoft.Win32, so ShowDialog returns a nullable
                        // bool instead of a DialogResult.
                        SaveFileDialog saveFileDialog = new SaveFileDialog();
                        saveFileDialog.FileName = request.ProjectName;
                        saveFileDialog.DefaultExt = StringTable.ExcelDefaultExtension();
                        saveFileDialog.Filter = StringTable.ExcelFileFilter();
                        // A cancelled or closed dialog gives false or null, and no file is
                        // written.
                        if (saveFileDialog.ShowDialog().GetValueOrDefault())
                        {
                            GenerateExcel(request, saveFileDialog.FileName);
                        }
                    }
                    // Completion is sent whether or not a file was written, and also for a null
                    // request.
                    planaryService.SendExportExcelDone();
                }
            };
            uiControl.Invoke(invoker);
        }

        private void OnComponentDeleteRequest(PlanaryComponentDeleteRequest request)
        {
            MethodInvoker invoker = delegate
            {
                lock (PlanaryThreadLock)
                {
                    // An entry is removed only when its tab matches and its planary id is listed;
                    // the same id in another tab stays tracked. Nothing is sent back.
                    PlanaryFilledRegions = PlanaryFilledRegions.Where(planaryFilledRegionInquiry =>
                        planaryFilledRegionInquiry.PlanaryTabId != request.PlanaryTabId
                        || !request.DeletedComponentPlanaryIds.Contains(planaryFilledRegionInquiry.PlanaryId)).ToList();
                    PlanaryLines = PlanaryLines.Where(planaryLineInquiry =>
                        planaryLineInquiry.PlanaryTabId != request.PlanaryTabId
                        || !request.DeletedComponentPlanaryIds.Contains(planaryLineInquiry.PlanaryId)).ToList();
                }
            };
            uiControl.Invoke(invoker);
        }

        /// <summary>
        /// Runs on the UI thread, so the tracking lists are not cleared under the drawing's event
        /// handlers; InitPlanaryMyWorld hands disposal to its own thread and does not notify the
        /// server.
        /// </summary>
        private void OnServiceClosed()
        {
            MethodInvoker invoker = delegate
            {
                lock (PlanaryThreadLock)
                {
                    // The shutdown thread started inside waits for this same lock, so the service
                    // teardown begins only after this delegate returns. false means no close
                    // message is sent.
                    InitPlanaryMyWorld(false);
                }
            };
            uiControl.Invoke(invoker);
        }

        private void OnPlaceMarkerRequest()
        {
            MethodInvoker invoker = delegate
            {
                lock (PlanaryThreadLock)
                {
                    BringAutoCadToFront();
                    GetIndUnits(AutoCadDocument, out string lengthUnits, out string areaUnits);
                    // Every exit path of this request sends SendMarkerSet, so the service always
                    // gets an answer.
                    LengthUnit lengthUnit = GetLinearUnitUnitNet(lengthUnits);
                    if (lengthUnit == default(LengthUnit))
                    {
                        planaryService.SendMarkerSet();
                        return;
                    }
                    var Editor = ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
                    PromptPointResult promptPointResult = null;
                    try
                    {
                        // The marker is only placed in World UCS, so its stored position is in
                        // world coordinates.
                        if (!Editor.CurrentUserCoordinateSystem.IsEqualTo(Matrix3d.Identity))
                        {
                            MessageBox.Show(StringTable.UcsNotWorld() + Environment.NewLine
                                + StringTable.UcsNotWorld2() + Environment.NewLine
                                + StringTable.UcsNotWorld3(), StringTable.MarkerCaption());
                            planaryService.SendMarkerSet();
                            return;
                        }
                        PromptPointOptions promptPointOptions = new PromptPointOptions(StringTable.MarkerPickPoint());
                        // A cancelled point pick returns after SendMarkerSet, leaving the drawing
                        // unchanged.
                        promptPointResult = Editor.GetPoint(promptPointOptions);
                        if (promptPointResult.Status != PromptStatus.OK)
                        {
                            planaryService.SendMarkerSet();
                            return;
                        }
                        // This flag suppresses the modify and erase handlers while the marker is
                        // written.
                        blockEditor = true;
                        // The current marker is looked up before the transaction; it decides
                        // between moving the marker and creating one.
                        BlockReference marker = GetMarker();
                        Point3d markerPoint = promptPointResult.Value;
                        using (var tr = AutoCadDocument.Database.TransactionManager.StartTransaction())
                        {
                            // The document lock is needed for writes from this modeless handler.
                            using (AutoCadDocument.LockDocument())
                            {
                                // Opened for write because the marker definition may have to be
                                // added to the table.
                                using (BlockTable blockTable = tr.GetObject(AutoCadDocument.Database.BlockTableId, OpenMode.ForWrite) as BlockTable)
                                {
                                    if (marker != null)
                                    {
                                        using (BlockReference markerForWrite = tr.GetObject(marker.Id, OpenMode.ForWrite) as BlockReference)
                                        {
                                            // An existing marker is moved onto the Z zero plane at
                                            // the picked X and Y.
                                            markerForWrite.Position = new Point3d(markerPoint.X, markerPoint.Y, 0);
                                        }
                                    }
                                    else
                                    {
                                        ObjectId markerBlockId = ObjectId.Null;
                                        // The block definition is reused if it survived when the
                                        // last marker reference was erased.
                                        if (blockTable.Has(PlanaryMarkBlockName))
                                        {
                                            markerBlockId = blockTable[PlanaryMarkBlockName];
                                        }
                                        else
                                        {
                                            // The definition is a circle and a two-polyline cross
                                            // centred on its origin, so the reference's position
                                            // is the cross centre.
                                            using (BlockTableRecord markerBlock = new BlockTableRecord())
                                            {
                                                markerBlock.Name = PlanaryMarkBlockName;
                                                markerBlock.Origin = Point3d.Origin;
                                                using (Circle circle = new Circle())
                                                {
                                                    // The marker is a cross inside a circle of 1 m
                                                    // radius, expressed in drawing units, for example
                                                    // 1000 in millimeter drawings.
                                                    double radius = Length.From(1, LengthUnit.Meter).As(lengthUnit);
                                                    circle.Center = new Point3d(0, 0, 0);
                                                    circle.Radius = radius;
                                                    markerBlock.AppendEntity(circle);
                                                    using (Polyline horizontalLine = new Polyline())
                                                    {
                                                        horizontalLine.AddVertexAt(0, new Point2d(-radius, 0), 0, 0, 0);
                                                        horizontalLine.AddVertexAt(1, new Point2d(radius, 0), 0, 0, 0);
                                                        markerBlock.AppendEntity(horizontalLine);
                                                        using (Polyline verticalLine = new Polyline())
                                                        {
                                                            verticalLine.AddVertexAt(0, new Point2d(0, -radius), 0, 0, 0);
                                                            verticalLine.AddVertexAt(1, new Point2d(0, radius), 0, 0, 0);
                                                            markerBlock.AppendEntity(verticalLine);
                                                            blockTable.Add(markerBlock);
                                                            tr.AddNewlyCreatedDBObject(markerBlock, true);
                                                            markerBlockId = markerBlock.Id;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        // A new reference sits at the picked point including its
                                        // Z, whereas a moved marker is placed at Z zero.
                                        using (BlockReference markerReference = new BlockReference(markerPoint, markerBlockId))
                                        {
                                            // Model space, where GetMarker looks, whichever
                                            // layout is current.
                                            BlockTableRecord modelSpace = tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
                                            modelSpace.AppendEntity(markerReference);
                                            tr.AddNewlyCreatedDBObject(markerReference, true);
                                        }
                                    }
                                }
                            }
                            tr.Commit();
                        }
                        // SendMarkerSet goes first, followed by a snapshot carrying only units and
                        // the marker position, with no region or line lists filled in.
                        planaryService.SendMarkerSet();
                        PlanaryFilledRegionUpdateRequest planaryFilledRegionUpdateRequest = new PlanaryFilledRegionUpdateRequest();
                        GetIndUnits(AutoCadDocument, out string unitStr, out string areaStr);
                        planaryFilledRegionUpdateRequest.LengthUnits = unitStr;
                        planaryFilledRegionUpdateRequest.AreaUnits = areaStr;
                        if (marker == null)
                        {
                            marker = GetMarker();
                        }
                        // The marker is looked up again after creation, because the new reference
                        // was not kept after the transaction.
                        planaryFilledRegionUpdateRequest.ExternalAppMarkerLocation = new PlanaryPoint() { X = marker.Position.X, Y = marker.Position.Y };
                        planaryService.SendFilledRegionsModified(planaryFilledRegionUpdateRequest);
                    }
                    catch (System.Exception exception)
                    {
                        // A known failure message from StringTable gets a prepared explanation;
                        // any other error shows its own message.
                        if (exception.Message == StringTable.MarkerKnownErrorMessage())
                        {
                            MessageBox.Show(StringTable.MarkerKnownErrorExplanation(), StringTable.MarkerCaption());
                        }
                        else
                        {
                            MessageBox.Show(exception.Message, StringTable.MarkerCaption());
                        }
                        planaryService.SendMarkerSet();
                    }
                    finally
                    {
                        // Cleared in finally, so the database handlers resume even after a failure
                        // or an early return.
                        blockEditor = false;
                    }
                }
            };
            uiControl.Invoke(invoker);
        }

        private void OnRebuildRequest()
        {
            MethodInvoker invoker = delegate
            {
                lock (PlanaryThreadLock)
                {
                    // A rebuild requested by the service recomputes every transform and resends
                    // the full snapshot.
                    Rebuild_PlanaryMyWorld();
                }
            };
            uiControl.Invoke(invoker);
        }

        private void OnImport2DMapRequest(PlanaryImport2DMapRequest request)
        {
            MethodInvoker invoker = delegate
            {
                lock (PlanaryThreadLock)
                {
                    BringAutoCadToFront();
                    // This is the Windows Forms dialog, whose ShowDialog returns a DialogResult,
                    // unlike the dialog used for the Excel export.
                    System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog();
                    saveFileDialog.FileName = StringTable.MapImageFileName();
                    saveFileDialog.Filter = StringTable.MapImageFileFilter();
                    saveFileDialog.RestoreDirectory = true;
                    DialogResult dialogResult = saveFileDialog.ShowDialog();
                    if (dialogResult == DialogResult.OK)
                    {
                        // The image arrives as base64 text and is decoded once, before any write
                        // attempt.
                        byte[] imageBytes = Convert.FromBase64String(request.Base64Image);
                        bool saved;
                        // Writing the image is retried until it succeeds or the user cancels the
                        // save dialog.
                        do
                        {
                            try
                            {
                                File.WriteAllBytes(saveFileDialog.FileName, imageBytes);
                                saved = true;
                            }
                            catch (System.Exception exception)
                            {
                                saved = false;
                                // An IOException with this HResult is treated as the file being in
                                // use and gets its own message; other errors show message and
                                // stack trace.
                                if (exception is IOException && exception.HResult == -2147024864)
                                {
                                    MessageBox.Show(StringTable.FileInUse());
                                }
                                else
                                {
                                    MessageBox.Show(exception.Message + StringTable.StackTraceSeparator() + exception.StackTrace);
                                }
                                // Showing the dialog again lets the user choose another path or
                                // cancel.
                                dialogResult = saveFileDialog.ShowDialog();
                            }
                        } while (!saved && dialogResult == DialogResult.OK);
                        if (dialogResult != DialogResult.OK)
                        {
                            return;
                        }
                        // The map is placed on the marker, so without a marker the file is saved
                        // but not inserted.
                        BlockReference marker = GetMarker();
                        if (marker == null)
                        {
                            MessageBox.Show(StringTable.MarkerNotFound());
                            return;
                        }
                        Point3d markerPosition = marker.Position;
                        // The file name without its extension becomes the key of the image
                        // definition in the named image dictionary.
                        string imageName = Path.GetFileNameWithoutExtension(saveFileDialog.FileName);
                        try
                        {
                            using (var tr = AutoCadDocument.Database.TransactionManager.StartTransaction())
                            {
                                using (AutoCadDocument.LockDocument())
                                {
                                    RasterImageDef rasterImageDef;
                                    ObjectId imageDefId;
                                    // The image dictionary is created the first time it is needed.
                                    ObjectId imageDictionaryId = RasterImageDef.GetImageDictionary(AutoCadDocument.Database);
                                    if (imageDictionaryId.IsNull)
                                    {
                                        imageDictionaryId = RasterImageDef.CreateImageDictionary(AutoCadDocument.Database);
                                    }
                                    DBDictionary imageDictionary = tr.GetObject(imageDictionaryId, OpenMode.ForRead) as DBDictionary;
                                    if (imageDictionary.Contains(imageName))
                                    {
                                        imageDefId = imageDictionary.GetAt(imageName);
                                        RasterImageDef existingImageDef = tr.GetObject(imageDefId, OpenMode.ForWrite) as RasterImageDef;
                                        // An image definition with the same name as the saved file
                                        // is erased before a new one is stored under that name.
                                        // This means a re-import replaces the earlier definition
                                        // rather than failing on a duplicate key.
                                        existingImageDef.Erase();
                                    }
                                    RasterImageDef newImageDef = new RasterImageDef();
                                    // Load reads the file just saved, so it must still exist at
                                    // this path.
                                    newImageDef.SourceFileName = saveFileDialog.FileName;
                                    newImageDef.Load();
                                    // The dictionary was opened for read, so it must be upgraded
                                    // before SetAt can add the new definition.
                                    imageDictionary.UpgradeOpen();
                                    imageDefId = imageDictionary.SetAt(imageName, newImageDef);
                                    tr.AddNewlyCreatedDBObject(newImageDef, true);
                                    rasterImageDef = newImageDef;
                                    BlockTable blockTable = tr.GetObject(AutoCadDocument.Database.BlockTableId, OpenMode.ForRead) as BlockTable;
                                    BlockTableRecord modelSpace = tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
                                    using (RasterImage rasterImage = new RasterImage())
                                    {
                                        rasterImage.ImageDefId = imageDefId;
                                        GetIndUnits(AutoCadDocument, out string lengthUnits, out string areaUnits);
                                        LengthUnit lengthUnit = GetLinearUnitUnitNet(lengthUnits);
                                        // The requested size is in feet and is converted into
                                        // drawing units. With feet drawings, 200 ft stays 200;
                                        // with meters drawings it becomes about 60.96.
                                        double imageSize = Length.From(Math.Max(request.ImageWidthInFt, request.ImageHeightInFt), LengthUnit.Foot).As(lengthUnit);
                                        // RotationAngle is given in degrees; both the origin shift
                                        // and the image rotation below use its negation.
                                        double rotation = Math.PI / 180 * request.RotationAngle;
                                        Point3d center = new Point3d(markerPosition.X, markerPosition.Y, 0);
                                        Vector3d halfDiagonal = new Vector3d(imageSize / 2, imageSize / 2, 0);
                                        // The half diagonal is rotated the opposite way to the
                                        // image and only the change is kept. This moves the origin
                                        // so that the rotated square stays centred on the marker
                                        // rather than turning about its lower-left corner. At zero
                                        // rotation the change is zero, and the origin is the
                                        // marker minus half the size on each axis.
                                        halfDiagonal = halfDiagonal.RotateBy(-rotation, Vector3d.ZAxis) - halfDiagonal;
                                        // For a 100 unit image centred on the marker at (500, 500)
                                        // with no rotation, the origin is (450, 450).
                                        Point3d origin = new Point3d(center.X - halfDiagonal.X - imageSize / 2, center.Y - halfDiagonal.Y - imageSize / 2, 0);
                                        // The orientation axes are scaled by the image size, so
                                        // the image covers a square whose side is the larger of
                                        // the requested width and height.
                                        CoordinateSystem3d orientation = new CoordinateSystem3d(origin, Vector3d.XAxis * imageSize, Vector3d.YAxis * imageSize);
                                        rasterImage.Orientation = orientation;
                                        // Rotation is given separately from the orientation axes,
                                        // and uses the same negated angle as the half diagonal
                                        // shift.
                                        rasterImage.Rotation = -rotation;
                                        ObjectId rasterImageId = modelSpace.AppendEntity(rasterImage);
                                        tr.AddNewlyCreatedDBObject(rasterImage, true);
                                        BlockTableRecord modelSpaceForRead = tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                                        DrawOrderTable drawOrderTable = tr.GetObject(modelSpaceForRead.DrawOrderTableId, OpenMode.ForWrite) as DrawOrderTable;
                                        ObjectIdCollection objectIdCollection = new ObjectIdCollection();
                                        objectIdCollection.Add(rasterImageId);
                                        // Moving the image to the bottom of the draw order keeps
                                        // the existing geometry drawn over the map.
                                        drawOrderTable.MoveToBottom(objectIdCollection);
                                        // Reactors are switched on for raster images before the
                                        // image is linked to its definition.
                                        RasterImage.EnableReactors(true);
                                        rasterImage.AssociateRasterDef(rasterImageDef);
                                        rasterImageDef.Dispose();
                                    }
                                }
                                tr.Commit();
                            }
                        }
                        catch (System.Exception exception)
                        {
                            // Insertion failures are shown to the user; the saved image file stays
                            // on disk.
                            MessageBox.Show(StringTable.ImportMapError() + exception.Message + StringTable.ImportMapErrorStackTrace() + exception.StackTrace);
                        }
                    }
                }
            };
            uiControl.Invoke(invoker);
        }

        private void OnGenerateTopographyRequest(GenerateTopographyRequest request)
        {
            MethodInvoker invoker = delegate
            {
                lock (PlanaryThreadLock)
                {
                    try
                    {
                        // Any length unit other than the meter string is treated as feet.
                        LengthUnit requestUnit = request.LengthUnit == StringTable.LengthUnitMeter() ? LengthUnit.Meter : LengthUnit.Foot;
                        // The enum overload of GetIndUnits is used here because UnitsNet needs
                        // LengthUnit values for the conversions below.
                        GetIndUnits(AutoCadDocument, out LengthUnit drawingUnit, out AreaUnit drawingAreaUnit);
                        // Example: a 10 ft resolution in a meter drawing gives a grid step of
                        // 3.048 drawing units.
                        double resolution = Length.From(request.DistanceResolution, requestUnit).As(drawingUnit);
                        // Half extents are used to centre the grid on the origin. A 5x5 grid at a
                        // resolution of 10 gives half extents of 25, so vertices run from -25 to
                        // +15 relative to the origin. Elevations holds M rows of N values.
                        double halfMExtent = resolution * request.Elevations.Length / 2;
                        // Every row must be at least as long as the first, since the first row's
                        // length is used for all rows; an empty grid throws here and is caught
                        // below.
                        double halfNExtent = resolution * request.Elevations[0].Length / 2;
                        Point3d origin = new Point3d(0, 0, 0);
                        // Without a marker, the grid centres on the world origin.
                        BlockReference marker = GetMarker();
                        if (marker != null)
                        {
                            origin = new Point3d(marker.Position.X, marker.Position.Y, 0);
                        }
                        // This is the elevation of the middle sample. Lowering the mesh by it puts
                        // the centre of the terrain at Z zero.
                        double centerElevation = request.Elevations[request.Elevations.Length / 2][request.Elevations[0].Length / 2];
                        double centerElevationInDrawingUnit = Length.From(centerElevation, requestUnit).As(drawingUnit);
                        ObjectId meshId;
                        using (var tr = AutoCadDocument.Database.TransactionManager.StartTransaction())
                        {
                            // The mesh is appended to model space before its vertices, because
                            // vertices can only be appended to a mesh that is already in the
                            // database.
                            using (PolygonMesh polygonMesh = new PolygonMesh())
                            {
                                using (AutoCadDocument.LockDocument())
                                {
                                    // MSize and NSize are shorts, so row and column counts above
                                    // 32767 do not fit.
                                    polygonMesh.MSize = (short)request.Elevations.Length;
                                    polygonMesh.NSize = (short)request.Elevations[0].Length;
                                    BlockTable blockTable = tr.GetObject(AutoCadDocument.Database.BlockTableId, OpenMode.ForWrite) as BlockTable;
                                    BlockTableRecord modelSpace = tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
                                    modelSpace.AppendEntity(polygonMesh);
                                    tr.AddNewlyCreatedDBObject(polygonMesh, true);
                                    double xOffset = 0;
                                    double yOffset = 0;
                                    Point3dCollection vertices = new Point3dCollection();
                                    for (int i = 0; i < request.Elevations.Length; i++)
                                    {
                                        yOffset = 0;
                                        for (int j = 0; j < request.Elevations[0].Length; j++)
                                        {
                                            double elevation = Length.From(request.Elevations[i][j], requestUnit).As(drawingUnit);
                                            // The X offset advances per row i and the Y offset per
                                            // column j. Vertices are therefore appended row by
                                            // row, which is the order PolygonMesh expects for
                                            // MSize rows of NSize vertices.
                                            vertices.Add(new Point3d(origin.X + xOffset - halfMExtent, origin.Y + yOffset - halfNExtent, elevation));
                                            yOffset += resolution;
                                        }
                                        xOffset += resolution;
                                    }
                                    // Each vertex is registered with the transaction right after
                                    // it is appended.
                                    foreach (Point3d vertexPoint in vertices)
                                    {
                                        PolygonMeshVertex vertex = new PolygonMeshVertex(vertexPoint);
                                        polygonMesh.AppendVertex(vertex);
                                        tr.AddNewlyCreatedDBObject(vertex, true);
                                    }
                                }
                                // Only the id is kept; the mesh is reopened in the next
                                // transaction.
                                meshId = polygonMesh.Id;
                            }
                            tr.Commit();
                        }
                        double rotation = Math.PI / 180 * request.RotationAngle;
                        // The rotation and drop are applied in a second transaction, after the
                        // mesh and its vertices were committed in the first.
                        using (var tr = AutoCadDocument.Database.TransactionManager.StartTransaction())
                        {
                            using (AutoCadDocument.LockDocument())
                            {
                                // The rotation is applied before the vertical shift; both act on
                                // the committed vertices.
                                PolygonMesh polygonMesh = tr.GetObject(meshId, OpenMode.ForWrite) as PolygonMesh;
                                // The mesh is rotated about the marker origin and not about the
                                // world origin, so it stays centred on the marker.
                                polygonMesh.TransformBy(Matrix3d.Rotation(-rotation, Vector3d.ZAxis, origin));
                                polygonMesh.TransformBy(Matrix3d.Displacement(new Vector3d(0, 0, -centerElevationInDrawingUnit)));
                            }
                            tr.Commit();
                        }
                        BringAutoCadToFront();
                    }
                    catch (System.Exception err)
                    {
                        BringAutoCadToFront();
                        MessageBox.Show($"Error updating change to the server: {err.Message}{Environment.NewLine} {err.StackTrace}");
                    }
                    finally
                    {
                        // The service is told that generation finished even when it failed, so the
                        // other side never waits forever.
                        planaryService.SendCreateTopographyDone();
                    }
                }
            };
            uiControl.Invoke(invoker);
        }

        private void OnLicenseValidated(LicenseValidationResult result)
        {
            // Only a change in validity is sent, so repeated keep-alive results do not resend the
            // status.
            bool previousLicenseKeyInvalid = licenseKeyInvalid;
            // Only Valid and KeepAliveSuccessfully count as valid; every other result marks the
            // key invalid.
            if (result != LicenseValidationResult.Valid && result != LicenseValidationResult.KeepAliveSuccessfully)
            {
                licenseKeyInvalid = true;
            }
            else
            {
                licenseKeyInvalid = false;
            }
            if (licenseKeyInvalid != previousLicenseKeyInvalid)
            {
                // Runs on the caller's thread rather than through uiControl, and takes the lock
                // only around the send.
                lock (PlanaryThreadLock)
                {
                    if (planaryService != null)
                    {
                        planaryService.SendLicenseStatus(new ExternalAppLicenseStatus() { LicenseKeyInvalid = licenseKeyInvalid });
                    }
                }
            }
        }

        #endregion
    }
}
