/*
 * Holds one picked AutoCAD line with its transform, Planary ids and block ids. It adds a check
 * that rejects a null line and, after writing a message to the editor, an erased one.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System.Collections.Generic;
using StringDecoding;

namespace RenroRix.PlanaryAutoCAD.Common
{
    public class LineSelection
    {
        public string PlanaryTabId { get; set; }

        public string PlanaryId { get; set; }

        public List<long> BlockIds { get; set; }

        public Line Line { get; set; }

        public Matrix3d Transform { get; set; }

        public LineSelection(string planaryTabId, string planaryId, List<long> blockIds, Line line, Matrix3d transform)
        {
            this.PlanaryTabId = planaryTabId;
            this.PlanaryId = planaryId;
            this.BlockIds = blockIds;
            this.Line = line;
            this.Transform = transform;
        }

        /// <summary>
        /// A null line gives false with no message. An erased line gives false after writing a
        /// StringTable message. Any other line gives true, and the editor is used only in the
        /// erased case.
        /// </summary>
        public static bool IsValid(Line line, Editor editor)
        {
            if (line == null)
            {
                return false;
            }

            if (line.IsErased)
            {
                editor.WriteMessage(StringTable.꽩());
                return false;
            }

            return true;
        }
    }
}
