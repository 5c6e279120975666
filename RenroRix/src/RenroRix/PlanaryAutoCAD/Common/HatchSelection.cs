/*
 * Holds one picked AutoCAD hatch with its boundary curve, the transform that goes with it, the
 * Planary ids and a list of block ids. Two static IsValid overloads check a curve or a hatch
 * before use, and each writes a message to the editor when the entity is erased.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System.Collections.Generic;
using StringDecoding;

namespace RenroRix.PlanaryAutoCAD.Common
{
    public class HatchSelection
    {
        public string PlanaryTabId { get; set; }

        public string PlanaryId { get; set; }

        public List<long> BlockIds { get; set; }

        public Hatch Hatch { get; set; }

        public Curve Boundary { get; set; }

        public Matrix3d Transform { get; set; }

        public HatchSelection(string planaryTabId, string planaryId, List<long> blockIds, Hatch hatch, Curve boundary, Matrix3d transform)
        {
            this.PlanaryTabId = planaryTabId;
            this.PlanaryId = planaryId;
            this.BlockIds = blockIds;
            this.Hatch = hatch;
            this.Boundary = boundary;
            this.Transform = transform;
        }

        /// <summary>
        /// A null curve returns false with no message. An erased curve returns false after writing
        /// a StringTable message to the editor, so callers need not report it again. Any other
        /// curve returns true.
        /// </summary>
        public static bool IsValid(Curve curve, Editor editor)
        {
            if (curve == null)
            {
                return false;
            }

            if (curve.IsErased)
            {
                editor.WriteMessage(StringTable.꽑());
                return false;
            }

            return true;
        }

        /// <summary>
        /// This follows the same rule as the curve overload but writes its own message for an
        /// erased hatch. The editor is touched only in the erased case.
        /// </summary>
        public static bool IsValid(Hatch hatch, Editor editor)
        {
            if (hatch == null) {
                return false;
            }

            if (hatch.IsErased)
            {
                editor.WriteMessage(StringTable.꼦());
                return false;
            }

            return true;
        }
    }
}
