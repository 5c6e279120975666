using System.Linq;

namespace RenroRix.PlanaryInterface.Model
{
    /// <summary>
    /// Request to place a map image in the host application, with its real-world size and rotation.
    /// </summary>
    public class PlanaryImport2DMapRequest
    {
        /// <summary>
        /// The image taken from Planary, encoded in base64, to be converted to a map.
        /// </summary>
        public string Base64Image { get; set; }

        /// <summary>
        /// Width of the image (ft)
        /// </summary>
        public double ImageWidthInFt { get; set; }

        /// <summary>
        /// Height of the image (ft)
        /// </summary>
        public double ImageHeightInFt { get; set; }

        /// <summary>
        /// Angle of rotation of the image (degrees)
        /// </summary>
        public double RotationAngle { get; set; }
    }
}
