/*
 * Plain data for an angled plane along a PlanaryLine; it holds values only, with no units or
 * validation defined.
 */
namespace RenroRix.PlanaryInterface.Model
{
    public class PlanaryAngularPlane
    {
        public double Angle { get; set; }
        public double Length { get; set; }
        public double OffsetHeight { get; set; }
        public double Thickness { get; set; }
        public PlanaryLine Line { get; set; }
        public bool IsReversedInRendering { get; set; }
    }
}
